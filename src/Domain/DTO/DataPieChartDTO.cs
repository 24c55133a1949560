namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// One slice of a pie chart: its name and count.
    /// </summary>
    public class DataPieChartDTO
    {
        public string Name { get; set; }
        public long Y { get; set; }
    }
}
