/*
 * Holds the filters for a lot report: the lot, a period option, optional start and end dates, and
 * the language.
 */
using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO.Reports.Filter
{
public class LotFilterReport
{
        public Lot Lot { get; set; }
        public int PeriodOption { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Language { get; set; }
    }
}
