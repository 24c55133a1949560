namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Named only by an interface that has no implementation.
    /// </summary>
    public class Permission
    {
    }
}
