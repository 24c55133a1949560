/*
 * History record whose subject is an Animal, with its own HistoryAnimalId besides HistoryId.
 */
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Models
{
    public class HistoryAnimal : History
    {
        public long HistoryAnimalId { get; set; }
        public Animal Animal { get; set; }
    }
}
