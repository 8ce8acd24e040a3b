/*
 * Exception type visible to COM, with the three usual constructors passing message and inner
 * exception to Exception.
 */
using System;

namespace Fleck
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ConnectionNotAvailableException : Exception {
        public ConnectionNotAvailableException() {}
        public ConnectionNotAvailableException(string message) : base(message) {}
        public ConnectionNotAvailableException(string message, Exception innerException) : base(message, innerException) { }
    }
}
