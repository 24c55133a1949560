using System.Collections.Generic;

namespace LorveNo.Domain.DTO.Chart
{
    /// <summary>
    /// One named series of a line chart.
    /// </summary>
    public class DataLineChartDTO
    {
        public string Name { get; set; }
        public List<double> Data { get; set; }
    }
}
