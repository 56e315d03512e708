using System;

namespace Pelnevik.Domain;

/// <summary>A thread's id and its name.</summary>
public sealed record NamedThread(Guid Id, string Name);
