/*
 * Currency record with formatting data (Code, Mask, Locale) and value equality. Equals and
 * GetHashCode both use Id, Name, Code, Mask and Locale and both ignore Select, so equal currencies
 * always hash alike in dictionaries and sets.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Currency
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set;}
        public string Mask { get; set;}
        public string Locale { get; set;}
        public bool Select{ get; set;}
        /// <summary>
        /// The as cast yields null for null or non-Currency objects, so those compare unequal;
        /// strings compare by value with ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            var currency = obj as Currency;
            return currency != null &&
                   Id == currency.Id &&
                   Name == currency.Name &&
                   Code == currency.Code &&
                   Mask == currency.Mask &&
                   Locale == currency.Locale;
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running value by a fixed constant and adds the next field's
            // hash; overflow wraps unless checked arithmetic is enabled, and null strings hash to
            // 0 through EqualityComparer.
            var hashCode = 1664149330;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Code);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Mask);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Locale);
            return hashCode;
        }
    }
}
