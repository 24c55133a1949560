/*
 * Abstract base for report rows with a Count and a ChangeColor flag.
 */
namespace LorveNo.Domain.Models
{
    public abstract class ReportBaseModel : BaseModel
    {
        public long Count { get; set; }
        public bool ChangeColor { get; set; }
    }
}
