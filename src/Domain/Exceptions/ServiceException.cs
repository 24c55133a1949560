using System;

namespace LorveNo.Domain.Exceptions
{
    /// <summary>
    /// Error of the service layer; its message is shown to the client (500).
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(string message) : base(message) { }
        public ServiceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
