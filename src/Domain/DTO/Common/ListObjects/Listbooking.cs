namespace LorveNo.Domain.DTO.Common.ListObjects
{
    /// <summary>
    /// Named only by an interface that has no implementation.
    /// </summary>
    public class Listbooking
    {
    }
}
