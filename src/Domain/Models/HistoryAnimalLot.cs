/*
 * Links an animal history entry and a lot history entry, both typed as History, with an IsCurrent
 * flag; the non-nullable DateTimeUnlink defaults to DateTime.MinValue.
 */
using LorveNo.Domain.Enums;
using System;

namespace LorveNo.Domain.Models
{
    public class HistoryAnimalLot : EntryBaseModel
    {
        public long Id { get; set; }
        public History HistoryAnimal { get; set; }
        public History HistoryLot { get; set; }
        public bool IsCurrent { get; set; }
        public DateTime DateTimeUnlink { get; set; }
    }
}
