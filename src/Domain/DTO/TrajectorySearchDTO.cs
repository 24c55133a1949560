using System;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Trajectory search by device code and a period kind with its dates and times.
    /// </summary>
    public class TrajectorySearchDTO
    {
        public string deviceCode { get; set; }
        public long period { get; set; }
        public DateTime dateStart { get; set; }
        public DateTime dateEnd { get; set; }
        public DateTime timeStart { get; set; }
        public DateTime timeEnd { get; set; }
    }
}
