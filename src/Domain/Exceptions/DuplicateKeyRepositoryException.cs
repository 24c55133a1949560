using System;

namespace LorveNo.Domain.Exceptions
{
    /// <summary>
    /// A row with the same key already exists.
    /// </summary>
    public class DuplicateKeyRepositoryException : RepositoryException
    {
        public DuplicateKeyRepositoryException(string message) : base(message) { }
        public DuplicateKeyRepositoryException(string message, Exception innerException) : base(message, innerException) { }
    }
}
