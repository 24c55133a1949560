/*
 * One call builds a FileDTO from an SQL string, a report type and a report name.
 */
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Services
{
    public interface IReportsService
    {
        FileDTO ExecReportBySql(string sql, ReportTypeEnum.ReportTypeEnum tipo, string reportName);
    }
}
