/*
 * Exception type carrying a message and, optionally, the exception that caused it.
 */
using System;

namespace Pelnevik.Legacy.Sources
{
    public sealed class OutlookUnreachableException : Exception
    {
        /// <summary>
        /// Callers may omit the cause.
        /// </summary>
        public OutlookUnreachableException(string message, Exception inner = null)
            : base(message, inner) { }
    }
}
