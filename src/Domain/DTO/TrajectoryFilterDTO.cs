using System;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Date range filter of the trajectory list.
    /// </summary>
    public class TrajectoryFilterDTO
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
