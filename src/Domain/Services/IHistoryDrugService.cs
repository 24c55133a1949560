/*
 * Two ways to record a HistoryDrug, one for an animal and one for a lot, each taking an account id
 * and a property id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.DTO.Reports;

namespace LorveNo.Domain.Services
{
    public interface IHistoryDrugService
    {
        HistoryDrug CreateAnimal(HistoryDrug historyDrug, long accountId, long propertyId);

        HistoryDrug CreateLot(HistoryDrug historyDrug, long accountId, long propertyId);

    }
}
