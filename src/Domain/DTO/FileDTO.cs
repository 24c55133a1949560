namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Named only by an interface that has no implementation.
    /// </summary>
    public class FileDTO
    {
    }
}
