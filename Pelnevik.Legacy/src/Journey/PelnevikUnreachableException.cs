namespace Pelnevik.Legacy.Journey;

/// <summary>Pelnevik's service could not be reached.</summary>
public sealed class PelnevikUnreachableException : Exception
{
    /// <summary>
    /// The inner exception, when given, keeps the underlying network failure for diagnosis.
    /// </summary>
    public PelnevikUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}
