namespace Pelnevik.Legacy.Journey;

/// <summary>Pelnevik's service refused the session — it was signed out or expired — so the connection
/// between this PC and Pelnevik is not open any more. Sign in again.</summary>
public sealed class SignedOutException() : Exception(
    "Sign in to Pelnevik again on this PC.");
