namespace LorveNo.Domain.Services
{
    /// <summary>
    /// Marker contract of the animal sale service; it declares no members.
    /// </summary>
    public interface ISaleAnimalsService
    {
    }
}
