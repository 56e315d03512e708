/*
 * Decides what kind of file an upload is from its leading bytes. It returns a content type, an
 * artifact label and whether the file is an image, or null when nothing matches. The checks run in
 * a fixed order and the first match wins. The lowercased extension is used only where the bytes
 * cannot decide: zip containers, WebM audio versus video, and plain text.
 */
using System;

namespace Pelnevik.Domain;

/// <summary>
/// What a photograph or recording is, read from its own bytes. The name only tells apart
/// files whose bytes look alike: WebM is both audio and video, a .docx starts like any zip.
/// </summary>
public static class FileKinds
{
    /// <summary>
    /// Image is true only for the four photo types; Artifact is one of photo, recording, document
    /// or video.
    /// </summary>
    public sealed record Kind(string ContentType, string Artifact, bool Image);

    public static Kind? Sniff(ReadOnlySpan<byte> span, string fileName)
    {
        var ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
        // The bytes are copied to an array because a span cannot be captured by the local function
        // below.
        byte[] head = span.ToArray();
        bool Starts(params byte[] sig) => head.Length >= sig.Length &&
            head.AsSpan(0, sig.Length).SequenceEqual(sig);

        if (Starts(0xFF, 0xD8, 0xFF)) return new("image/jpeg", "photo", true);
        if (Starts(0x89, 0x50, 0x4E, 0x47)) return new("image/png", "photo", true);
        if (Starts(0x47, 0x49, 0x46, 0x38)) return new("image/gif", "photo", true);
        // Both RIFF checks need 12 bytes so that the four-byte form tag at offsets 8 to 11 can be
        // read.
        if (head.Length >= 12 && Starts(0x52, 0x49, 0x46, 0x46) &&
            head.AsSpan(8, 4).SequenceEqual("WEBP"u8)) return new("image/webp", "photo", true);
        if (head.Length >= 12 && Starts(0x52, 0x49, 0x46, 0x46) &&
            head.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return new("audio/wav", "recording", false);
        if (Starts(0x25, 0x50, 0x44, 0x46)) return new("application/pdf", "document", false);
        if (Starts(0x50, 0x4B, 0x03, 0x04) && ext == ".docx")
            return new("application/vnd.openxmlformats-officedocument.wordprocessingml.document", "document", false);
        if (Starts(0x49, 0x44, 0x33) || Starts(0xFF, 0xFB) || Starts(0xFF, 0xF3))
            return new("audio/mpeg", "recording", false);
        if (Starts(0x4F, 0x67, 0x67, 0x53)) return new("audio/ogg", "recording", false);
        if (Starts(0x1A, 0x45, 0xDF, 0xA3))
            return ext == ".weba" ? new("audio/webm", "recording", false) : new("video/webm", "video", false);
        // Brand bytes 8 to 11 pick the subtype: "M4A " gives audio/mp4 and "qt  " gives QuickTime.
        // Any other brand, such as "isom", falls back to video/mp4.
        if (head.Length >= 12 && head.AsSpan(4, 4).SequenceEqual("ftyp"u8))
        {
            var brand = System.Text.Encoding.ASCII.GetString(head, 8, 4);
            if (brand.StartsWith("M4A")) return new("audio/mp4", "recording", false);
            if (brand.StartsWith("qt")) return new("video/quicktime", "video", false);
            return new("video/mp4", "video", false);
        }
        // Any zero byte in the input rejects it as text; an empty file named .txt still passes.
        if (ext == ".txt" && !head.Contains((byte)0)) return new("text/plain", "document", false);
        return null;
    }
}
