/*
 * Empty abstract root type for the domain models; it adds no members.
 */
namespace LorveNo.Domain.Models
{
    public abstract class BaseModel
    {
    }
}
