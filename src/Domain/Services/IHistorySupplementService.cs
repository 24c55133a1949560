/*
 * Two ways to record a HistorySupplement, one for an animal and one for a lot, each taking an
 * account id and a property id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.DTO.Reports;

namespace LorveNo.Domain.Services
{
    public interface IHistorySupplementService
    {
        HistorySupplement CreateAnimal(HistorySupplement HistorySupplement, long accountId, long propertyId);

        HistorySupplement CreateLot(HistorySupplement HistorySupplement, long accountId, long propertyId);

    }
}
