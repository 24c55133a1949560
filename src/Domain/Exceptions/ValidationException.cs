using System;

namespace LorveNo.Domain.Exceptions
{
    /// <summary>
    /// Invalid input; its message is shown to the client (400).
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { }
        public ValidationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
