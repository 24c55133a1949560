/*
 * Holds the filters for a transaction report: property id, trading type as an int, period option,
 * optional dates, the customer or supplier, and the report language.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO.Reports.Filter
{
public class TransactionFilterReport
{
        public long PropertyId { get; set; }
        public int TradingType { get; set; }
        public int PeriodOption { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public CustomerSupplier CustomerSupplier { get; set; }
        public string Language { get; set; }
    }
}
