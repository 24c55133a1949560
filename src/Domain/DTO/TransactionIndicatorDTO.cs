using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Trading indicators as a list and grouped by transaction type code.
    /// </summary>
    public class TransactionIndicatorDTO
    {
        public ICollection<TransactionIndicator> List { get; set; }
        public IDictionary<int, List<TransactionIndicator>> Dictionary { get; set; }
    }
}
