/*
 * Exception type that carries only a message and wraps no inner exception.
 */
using System;

namespace Pelnevik.Legacy.Sources
{
    public sealed class OutlookRefusedException : Exception
    {
        public OutlookRefusedException(string message) : base(message) { }
    }
}
