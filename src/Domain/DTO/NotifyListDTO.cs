namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Row of the notice list: read flag, device and alert kind, with the match count.
    /// </summary>
    public class NotifyListDTO
    {
        public long Id { get; set; }
        public bool Readed { get; set; }
        public long Count { get; set; }
        public string Device { get; set; }
        public string AlertType { get; set; }
    }
}
