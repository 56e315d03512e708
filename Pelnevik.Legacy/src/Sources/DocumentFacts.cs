using System;

namespace Pelnevik.Legacy.Sources
{
    /// <summary>
    /// The factual content of an office document: the title, the creator, the last editor and
    /// the creation date the file itself declares, and nothing else. No OOXML or ODF type
    /// appears on its signature.
    /// </summary>
    public sealed record DocumentFacts(string Title, string Creator, string LastModifiedBy, DateTime? Created);
}
