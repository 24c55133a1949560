/*
 * Error report holding the message, user name, exception kind, date, and the class and method
 * names involved.
 */
using System;

namespace LorveNo.Domain.Models
{
    public class ErrorMobile
    {
        public long Id { get; set; }
        public string Message { get; set; }
        public string Username { get; set; }
        public TypeExceptionEnum TypeExceptionEnum { get; set; }
        public DateTime Date { get; set; }
        public string Class { get; set; }
        public string Method { get; set; }
    }
}
