namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Property with the number of its animals, as text.
    /// </summary>
    public class PropertyDTO
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string AnimalsQtd { get; set; }
    }
}
