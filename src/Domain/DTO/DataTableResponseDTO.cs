namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// DataTables response: the echoed draw counter, one page of rows and the match count.
    /// </summary>
    public class DataTableResponseDTO
    {
        public string Draw { get; set; }
        public dynamic Data { get; set; }
        public long RecordsFiltered { get; set; }
        public int PagesTotal { get; set; }
    }
}
