/*
 * Exception type for this library's errors, whose constructors pass the message and any inner
 * exception to Exception.
 */
using System;

namespace FluentGrid
{
    public class FluentGridException : Exception
    {
        public FluentGridException() {}
        public FluentGridException(string message) : base(message) {}
        public FluentGridException(string message, Exception innerException) : base(message, innerException) {}
    }
}
