/*
 * Exception type that passes a message and its underlying cause to Exception.
 */
using System;


namespace Quarelix.Core.Utils
{
    public class FatalApplicationException : Exception
    {
        public FatalApplicationException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
