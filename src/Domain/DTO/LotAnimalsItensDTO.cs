namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// One animal of a lot change; ForDeletion removes it from the lot.
    /// </summary>
    public class LotAnimalsItensDTO
    {
        public long AnimalId { get; set; }
        public long LotId { get; set; }
        public bool ForDeletion { get; set; }
    }
}
