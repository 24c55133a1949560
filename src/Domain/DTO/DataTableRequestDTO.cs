namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// DataTables request: draw counter, page size and offset, search text and report filter.
    /// </summary>
    public class DataTableRequestDTO
    {
        public string Draw { get; set; }
        public int Length { get; set; }
        public int Start { get; set; }
        public string Search { get; set; }
        public string Filter { get; set; }
    }
}
