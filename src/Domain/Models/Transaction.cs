/*
 * Holds the header of an animal trade: ids of the property, user, counterparty and currency, the
 * names shown beside them, the trade date, the total value and a collection of item lines.
 */
using LorveNo.Domain.Enums;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Purchase, sale or slaughter sale of animals with a customer or supplier.
    /// </summary>
    public class Transaction : EntryBaseModel
    {
        public long Id { get; set; }
        public long PropertyId { get; set; }
        public long UserId { get; set; }
        public long CustomerSupplierId { get; set; }
        public long CurrencyId { get; set; }
        /// <summary>
        /// SlaughterSaleId is a plain long, so it reads 0 rather than null when never set; the
        /// related object sits in SlaughterSale.
        /// </summary>
        public long SlaughterSaleId { get; set; }
        public TransactionTypeEnum Type { get; set; }
        /// <summary>
        /// TypeCode is a short kept beside the enum Type, while TransactionIndicatorDTO groups
        /// indicators by an int type code.
        /// </summary>
        public short TypeCode { get; set; }
        public AnimalStatusEnum AnimalStatus { get; set; }
        public string CustomerName { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencyName { get; set; }
        public string LanguageCode { get; set; }
        public DateTime DateTransaction { get; set; }
        public decimal TotalValue { get; set; }
        public bool Active { get; set; }
        public SlaughterSale SlaughterSale { get; set; }
        public ICollection<ItemTransaction> Itens { get; set; }
    }
}
