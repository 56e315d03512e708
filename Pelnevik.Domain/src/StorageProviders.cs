/*
 * Records describing a file storage provider and a link tied to one.
 */
namespace Pelnevik.Domain;

public sealed record FileProvider(string Key, string Name, bool Ready, IReadOnlyList<string> Steps);

public sealed record FileLink(FileProvider Provider, string? Source, string? Direct, string? Problem);
