namespace LorveNo.Domain.DTO.Parameters
{
    /// <summary>
    /// Named only by an interface that has no implementation.
    /// </summary>
    public class CreateParamaterParam
    {
    }
}
