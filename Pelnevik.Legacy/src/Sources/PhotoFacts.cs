using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Sources
{
    /// <summary>
    /// The factual content of a single photograph: shot time, place and metadata. No geocoder
    /// type, no EXIF or XMP reader type, no SQLite type, no archive type and no platform-interop
    /// type appears on its signature.
    /// </summary>
    /// <param name="Taken">The shot time, when it is known.</param>
    /// <param name="Latitude">The latitude when known.</param>
    /// <param name="Longitude">The longitude when known.</param>
    /// <param name="Artist">The photographer or author credited on the image.</param>
    /// <param name="Title">The title given to the image, when there is one.</param>
    /// <param name="Caption">The caption or description given to the image, when there is one.</param>
    /// <param name="People">People the image names, in order, when there are any to give.</param>
    public sealed record PhotoFacts(
        DateTime? Taken,
        double? Latitude,
        double? Longitude,
        string Artist,
        string Title = null,
        string Caption = null,
        IReadOnlyList<string> People = null);
}
