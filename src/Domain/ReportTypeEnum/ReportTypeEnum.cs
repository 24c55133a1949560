namespace LorveNo.Domain.ReportTypeEnum
{
    /// <summary>
    /// Named only by an interface that has no implementation.
    /// </summary>
    public enum ReportTypeEnum
    {
    }
}
