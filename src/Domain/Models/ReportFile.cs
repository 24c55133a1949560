/*
 * Report file as a name plus its content bytes in Data.
 */
namespace LorveNo.Domain.Models
{
    public class ReportFile
    {
        public string Name { get; set; }

        public byte[] Data { get; set; }
    }
}
