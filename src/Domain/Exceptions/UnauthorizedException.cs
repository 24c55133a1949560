using System;

namespace LorveNo.Domain.Exceptions
{
    /// <summary>
    /// Missing or invalid credentials (401).
    /// </summary>
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(string message) : base(message) { }
    }
}
