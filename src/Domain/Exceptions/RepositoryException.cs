using System;

namespace LorveNo.Domain.Exceptions
{
    /// <summary>
    /// Error of the data layer; its message is shown to the client (500).
    /// </summary>
    public class RepositoryException : Exception
    {
        public RepositoryException(string message) : base(message) { }
        public RepositoryException(string message, Exception innerException) : base(message, innerException) { }
    }
}
