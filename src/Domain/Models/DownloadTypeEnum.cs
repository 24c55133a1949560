namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Report download format; any value other than Excel gives a PDF.
    /// </summary>
    public enum DownloadTypeEnum
    {
        Excel = 0
    }
}
