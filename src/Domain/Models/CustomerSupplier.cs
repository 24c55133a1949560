/*
 * Customer or supplier record for an account. Classification holds a CustomerSupplierEnum value,
 * not the Classification model, and Active is a nullable bool, so null is distinct from false.
 */
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Models
{
    public class CustomerSupplier : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public CustomerSupplierEnum Classification { get; set; }
        public bool? Active { get; set; }
        public Address Address { get; set; }
        public BusinessType BusinessType { get; set; }
        public Account Account { get; set; }
    }
}
