/*
 * Status entry tying an Animal, its Lot and a History record, with an IsActive flag; the
 * non-nullable DeletionDate defaults to DateTime.MinValue.
 */
using System;

namespace LorveNo.Domain.Models
{
    public class HistoryAnimalStatus : EntryBaseModel
    {
        public long Id { get; set; }
        public Animal Animal { get; set; }
        public Lot Lot { get; set; }
        public History History { get; set; }
        public bool IsActive { get; set; }
        public DateTime DeletionDate { get; set; }
    }
}
