using System.Collections.Generic;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Animals to add to or remove from a lot.
    /// </summary>
    public class LotAnimalsDTO
    {
        public long LotId { get; set; }
        public List<LotAnimalsItensDTO> Itens { get; set; }
    }
}
