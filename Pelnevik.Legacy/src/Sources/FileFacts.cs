using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Pelnevik.Legacy.Sources;

/// <summary>What one file <i>knows about itself</i>: who holds the camera, when and where a photograph was taken, the title it carries, and who is in a picture. Everything here is read from the file itself (an image's EXIF block, its XMP packet, an office document's core properties), so no network and no model are involved.</summary>
public static class FileFacts
{
  /// <summary>The picture extensions whose EXIF and XMP are read.</summary>
  public static readonly string[] PhotoExtensions = [".jpg", ".jpeg"];
  /// <summary>The Open XML office extensions, read from <c>docProps/core.xml</c>.</summary>
  public static readonly string[] OfficeExtensions = [".docx", ".xlsx", ".pptx"];
  /// <summary>Other documents, recognised by extension alone.</summary>
  public static readonly string[] OtherDocumentExtensions = [".pdf", ".txt", ".md", ".rtf", ".doc", ".odt"];
  /// <summary>Pictures that are recognised but carry no facts <see cref="FileFacts"/> reads.</summary>
  public static readonly string[] OtherPictureExtensions = [".png", ".heic", ".gif", ".tif", ".tiff", ".webp"];

  /// <summary>The APP1 header that marks an XMP packet.</summary>
  private static readonly byte[] XmpHeader = "http://ns.adobe.com/xap/1.0/\0"u8.ToArray();

  /// <summary>Keywords that say nothing about the picture are not kept — the camera's own boilerplate.</summary>
  private static readonly string[] Boilerplate =
  [
    "OLYMPUS DIGITAL CAMERA", "SONY DSC", "DIGITAL CAMERA", "KODAK Digital Still Camera", "Exif_JPEG_PICTURE",
    "Default", "SAMSUNG", "SAMSUNG CAMERA PICTURES", "MINOLTA DIGITAL CAMERA", "Digital image", "Photo",
    "Picture", "Image", "Untitled", "DCIM", "IMG", "Screenshot", "LEAD Technologies Inc. V1.01", "Created with GIMP",
    "CASIO", "Canon", "Nikon", "Panasonic", "FUJIFILM", "PENTAX"
  ];

  /// <summary>what kind a file is, by extension alone: "photo", "document", or null for anything else</summary>
  public static string KindOf(string path)
  {
    var extension = Path.GetExtension(path).ToLowerInvariant();
    // Extensions are lowered first, so ".JPG" counts as a photo.
    if (PhotoExtensions.Contains(extension) || OtherPictureExtensions.Contains(extension)) return "photo";
    if (OfficeExtensions.Contains(extension) || OtherDocumentExtensions.Contains(extension)) return "document";
    return null;
  }

  /// <summary>How far into a JPEG the metadata segments are looked for: 256 KiB covers ordinary camera metadata, maker notes included, without reading a large scan whole.</summary>
  private const long JpegHeaderLimit = 262_144;

  /// <summary>A photograph's own account of itself, if it carries one: <c>null</c> when there is no EXIF and no XMP, or nothing worth keeping in them, so the caller keeps what it already had rather than storing nothing. Nothing here is inferred from a filename.</summary>
  public static PhotoFacts ReadPhoto(Stream stream)
  {
    try
    {
      // A stream reporting a length of zero still gets a full-size buffer, and one shorter than
      // the limit gets a buffer of its own size.
      var buffer = new byte[Math.Min(JpegHeaderLimit, stream.Length > 0 ? stream.Length : JpegHeaderLimit)];
      // A single read is taken, and only the bytes it returned are parsed, so a short read gives a
      // shorter span rather than trailing zeros.
      var read = stream.Read(buffer, 0, buffer.Length);
      return ReadPhoto(buffer.AsSpan(0, read));
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
  }

  public static PhotoFacts ReadPhoto(ReadOnlySpan<byte> jpeg)
  {
    if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return null;

    ExifBits exif = null;
    XmpBits xmp = null;
    var offset = 2;
    while (offset + 4 <= jpeg.Length)
    {
      if (jpeg[offset] != 0xFF) break;
      var marker = jpeg[offset + 1];
      if (marker is 0xDA or 0xD9) break; // start of scan or end of image: the metadata segments come first
      var length = (jpeg[offset + 2] << 8) | jpeg[offset + 3];
      // A length under 2 cannot cover its own length field, and a segment running past the bytes
      // read ends the walk, so a JPEG cut at the header limit just yields what came before the
      // cut.
      if (length < 2 || offset + 2 + length > jpeg.Length) break;
      var payload = jpeg.Slice(offset + 4, length - 2);
      // Only the first EXIF and the first XMP segment are used; later APP1 segments of the same
      // kind are skipped.
      if (marker == 0xE1 && exif is null && payload.Length > 8 && payload[..6].SequenceEqual("Exif\0\0"u8))
        exif = ReadTiff(payload[6..]);
      else if (marker == 0xE1 && xmp is null && payload.StartsWith(XmpHeader))
        xmp = ReadXmp(payload[XmpHeader.Length..]);
      offset += 2 + length;
    }
    if (exif is null && xmp is null) return null;

    var author = Words(exif?.Artist) ?? Words(exif?.XpAuthor);
    var title = Words(exif?.XpTitle) ?? Words(xmp?.Title);
    // The first cleaned text that is not the title is taken as the description, so a camera that
    // writes the same words into every field does not repeat the title.
    var description = new[] { xmp?.Description, exif?.Description, exif?.XpComment, exif?.UserComment, exif?.XpSubject }
      .Select(Words).FirstOrDefault(w => w is not null && !string.Equals(w, title, StringComparison.OrdinalIgnoreCase));
    var people = (xmp?.People ?? [])
      .Select(Words).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();
    // Returns null when nothing survived cleaning, so the caller keeps what it already had.
    if (exif?.Taken is null && exif?.Latitude is null && author is null && title is null && description is null && people.Count == 0) return null;
    return new PhotoFacts(exif?.Taken, exif?.Latitude, exif?.Longitude, author, title, description, people.Count == 0 ? null : people);
  }

  /// <summary>A metadata text cleaned for keeping: whitespace collapsed, camera boilerplate and tool signatures dropped, cut at 600 characters; null when nothing is left.</summary>
  public static string Words(string text)
  {
    if (string.IsNullOrWhiteSpace(text)) return null;
    // Null characters become spaces before whitespace is collapsed, since EXIF and UTF-16 fields
    // are often padded with them.
    var cleaned = Regex.Replace(text.Replace('\0', ' '), @"\s+", " ").Trim();
    // Text shorter than two characters, or with no letter at all, such as a run of digits, is
    // dropped.
    if (cleaned.Length < 2 || cleaned.All(ch => !char.IsLetter(ch))) return null;
    if (Boilerplate.Any(b => string.Equals(b, cleaned, StringComparison.OrdinalIgnoreCase))) return null;
    if (cleaned.Contains("CREATOR:", StringComparison.OrdinalIgnoreCase) || cleaned.StartsWith("Created with", StringComparison.OrdinalIgnoreCase) || cleaned.Contains("LEAD Technologies", StringComparison.OrdinalIgnoreCase)) return null;
    // Only text that is entirely upper case is tested here, so a real caption that merely contains
    // the word "camera" is kept.
    if (cleaned == cleaned.ToUpperInvariant() && Regex.IsMatch(cleaned, @"\b(CAMERA|DSC|DIGITAL|PICTURE|IMAGE|JPEG)\b")) return null;
    // Longer text is cut to 600 characters and marked with an ellipsis.
    return cleaned.Length <= 600 ? cleaned : cleaned[..600].TrimEnd() + "…";
  }

  /// <summary>The tags kept from a photograph's EXIF: date taken, GPS, author fields, title, description and comments.</summary>
  private sealed record ExifBits(DateTime? Taken, double? Latitude, double? Longitude, string Artist, string XpAuthor, string XpTitle, string Description, string XpComment, string UserComment, string XpSubject);

  private static ExifBits ReadTiff(ReadOnlySpan<byte> tiff)
  {
    if (tiff.Length < 8) return null;
    var little = tiff[0] == 'I' && tiff[1] == 'I';
    if (!little && !(tiff[0] == 'M' && tiff[1] == 'M')) return null;
    var reader = new Tiff(tiff.ToArray(), little);
    // The value 42 after the byte order mark is what identifies a TIFF header; anything else is
    // not read.
    if (reader.U16(2) != 42) return null;

    string artist = null, xpAuthor = null, xpTitle = null, description = null, xpComment = null, userComment = null, xpSubject = null;
    DateTime? taken = null;
    double? latitude = null, longitude = null;

    foreach (var entry in reader.Entries(reader.U32(4)))
      switch (entry.Tag)
      {
        case 0x013B: artist = reader.Ascii(entry, 512); break;
        case 0x010E: description = reader.Ascii(entry, 2000); break;
        case 0x9C9B: xpTitle = reader.Utf16(entry); break;
        case 0x9C9C: xpComment = reader.Utf16(entry); break;
        case 0x9C9D: xpAuthor = reader.Utf16(entry); break;
        case 0x9C9F: xpSubject = reader.Utf16(entry); break;
        case 0x8769:
          foreach (var sub in reader.Entries(entry.Value))
          {
            // A date that does not parse, or falls in or before the year 1825, is dropped instead
            // of kept as a bad value.
            if (sub.Tag == 0x9003 && reader.Ascii(sub, 512) is { } date && ParseExifDate(date) is { } moment) taken = moment;
            if (sub.Tag == 0x9286) userComment = reader.UserComment(sub);
          }
          break;
        case 0x8825:
          string latRef = null, lonRef = null;
          double? lat = null, lon = null;
          foreach (var sub in reader.Entries(entry.Value))
            switch (sub.Tag)
            {
              case 1: latRef = reader.Ascii(sub, 512); break;
              case 2: lat = reader.Degrees(sub); break;
              case 3: lonRef = reader.Ascii(sub, 512); break;
              case 4: lon = reader.Degrees(sub); break;
            }
          // A fix of exactly 0,0 is dropped, as is one missing either coordinate, so the latitude
          // is never kept without its longitude.
          if (lat is { } lv && lon is { } lo && (lv != 0 || lo != 0))
          {
            // Only an exact "S" or "W" turns the sign; any other or absent reference leaves the
            // value as read.
            latitude = latRef == "S" ? -lv : lv;
            longitude = lonRef == "W" ? -lo : lo;
          }
          break;
      }
    return new ExifBits(taken, latitude, longitude, artist, xpAuthor, xpTitle, description, xpComment, userComment, xpSubject);
  }

  /// <summary>One IFD entry, with the offset of its value field in the TIFF bytes for values stored inline.</summary>
  private readonly record struct Entry(ushort Tag, ushort Type, uint Count, uint Value, int ValueAt);

  /// <summary>Raw access to a TIFF structure: the byte order, the tags, and the value types EXIF uses.</summary>
  private sealed class Tiff(byte[] b, bool little)
  {
    public ushort U16(int at) => at + 2 > b.Length ? (ushort)0 : little ? (ushort)(b[at] | b[at + 1] << 8) : (ushort)(b[at] << 8 | b[at + 1]);
    public uint U32(int at) => at + 4 > b.Length ? 0u : little
      ? (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24)
      : (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

    public IEnumerable<Entry> Entries(uint offset)
    {
      // An offset of zero means no directory, and yields nothing.
      if (offset == 0 || offset + 2 > b.Length) yield break;
      // The entry count is capped at 200, so a corrupt count cannot make the walk run over
      // thousands of bogus entries.
      var count = Math.Min(U16((int)offset), (ushort)200);
      for (var i = 0; i < count; i++)
      {
        var at = (int)offset + 2 + i * 12;
        // Entries are twelve bytes each; the walk stops at the first one that would run past the
        // end of the bytes.
        if (at + 12 > b.Length) yield break;
        yield return new Entry(U16(at), U16(at + 2), U32(at + 4), U32(at + 8), at + 8);
      }
    }

    public string Ascii(Entry e, int most = 512)
    {
      if (e.Type != 2 || e.Count == 0 || e.Count > most) return null;
      // Values of four bytes or fewer sit inline in the entry's value field, so they are read from
      // ValueAt; longer ones are read from the offset that field holds.
      var at = e.Count <= 4 ? e.ValueAt : (int)e.Value;
      if (at < 0 || at + (long)e.Count > b.Length) return null;
      var text = Encoding.ASCII.GetString(b, at, (int)e.Count).TrimEnd('\0', ' ');
      return text.Length == 0 ? null : text;
    }

    public string Utf16(Entry e)
    {
      if (e.Type != 1 || e.Count < 2 || e.Count > 4000) return null;
      // Same inline rule as Ascii, counted in bytes: a UTF-16 value of at most four bytes, two
      // characters, lives in the entry itself.
      var at = e.Count <= 4 ? e.ValueAt : (int)e.Value;
      if (at < 0 || at + (long)e.Count > b.Length) return null;
      // The count is in bytes, and the low bit is cleared so an odd count never leaves half a
      // character for the decoder.
      var text = Encoding.Unicode.GetString(b, at, (int)e.Count & ~1).TrimEnd('\0', ' ');
      return text.Length == 0 ? null : text;
    }

    public string UserComment(Entry e)
    {
      if (e.Type != 7 || e.Count <= 8 || e.Count > 4000) return null;
      // The offset is always taken from the value field, because a user comment needs more than
      // eight bytes and so is never stored inline.
      var at = (int)e.Value;
      if (at < 0 || at + (long)e.Count > b.Length) return null;
      var code = Encoding.ASCII.GetString(b, at, 8);
      var rest = b.AsSpan(at + 8, (int)e.Count - 8);
      // The first eight bytes name the character code; UTF-16 follows the TIFF byte order, and an
      // all-blank code is read as ASCII. Any other code yields null.
      string text = code.StartsWith("UNICODE") ? (little ? Encoding.Unicode : Encoding.BigEndianUnicode).GetString(rest)
        : code.StartsWith("ASCII") || code.Trim('\0', ' ').Length == 0 ? Encoding.ASCII.GetString(rest) : null;
      text = text?.TrimEnd('\0', ' ');
      return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>three rationals as degrees, minutes, seconds</summary>
    public double? Degrees(Entry e)
    {
      if (e.Type != 5 || e.Count != 3 || e.Value + 24 > b.Length) return null;
      // A zero denominator counts as zero rather than dividing by it. For example, 51/1, 30/1 and
      // 36/1 give 51 + 0.5 + 0.01 = 51.51 degrees.
      double R(int i) { var n = U32((int)e.Value + i * 8); var d = U32((int)e.Value + i * 8 + 4); return d == 0 ? 0d : (double)n / d; }
      return R(0) + R(1) / 60d + R(2) / 3600d;
    }
  }

  /// <summary>the exif date format, "yyyy:MM:dd HH:mm:ss", read without culture so the same card reads the same on every machine</summary>
  public static DateTime? ParseExifDate(string text) => DateTime.TryParseExact(text.Trim('\0', ' '), "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) && d.Year > 1825 ? d : null;

  /// <summary>XMP is RDF/XML: title and description are x-default lists; person names come from Microsoft Photo regions, MWG face regions and IPTC PersonInImage. Text, not filenames.</summary>
  private static XmpBits ReadXmp(ReadOnlySpan<byte> packet)
  {
    try { return ReadXmpPacket(packet); }
    catch (Exception exception) when (exception is XmlException or ArgumentException or InvalidOperationException) { return null; }
  }

  private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#", MpReg = "http://ns.microsoft.com/photo/1.2/t/Region#",
    MwgRs = "http://www.metadataworkinggroup.com/schemas/regions/", IptcExt = "http://iptc.org/std/Iptc4xmpExt/2008-02-29/",
    Dc = "http://purl.org/dc/elements/1.1/", Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties",
    DcTerms = "http://purl.org/dc/terms/";

  /// <summary>DTDs prohibited, no resolver: the packet comes from a file and is read as untrusted</summary>
  private static XmpBits ReadXmpPacket(ReadOnlySpan<byte> packet)
  {
    // Trailing nulls are trimmed because the packet is often padded with them inside the segment.
    var xml = Encoding.UTF8.GetString(packet).TrimEnd('\0');
    using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4_000_000, IgnoreProcessingInstructions = true, IgnoreComments = true });
    var document = XDocument.Load(reader);
    var people = new List<string>();
    people.AddRange(document.Descendants().Attributes(MpReg + "PersonDisplayName").Select(a => a.Value));
    // Display names may be written either as attributes or as elements, so both forms are
    // collected.
    people.AddRange(document.Descendants(MpReg + "PersonDisplayName").Select(e => e.Value));
    foreach (var e in document.Descendants().Where(e => e.Attribute(MwgRs + "Name") is not null || e.Element(MwgRs + "Name") is not null))
    {
      var kind = (string)e.Attribute(MwgRs + "Type") ?? (string)e.Element(MwgRs + "Type"); // regions also mark pets, objects and envelopes — not people
      // A region with no type at all is still counted as a person.
      if (kind is null || string.Equals(kind, "Face", StringComparison.OrdinalIgnoreCase)) people.Add((string)e.Attribute(MwgRs + "Name") ?? (string)e.Element(MwgRs + "Name") ?? "");
    }
    foreach (var e in document.Descendants(IptcExt + "PersonInImage"))
      people.AddRange(e.Descendants(Rdf + "li").Select(li => li.Value).DefaultIfEmpty(e.Value));
    return new XmpBits(Lang(Dc + "title"), Lang(Dc + "description"), people);

    string Lang(XName name)
    {
      var element = document.Descendants(name).FirstOrDefault();
      if (element is null) return null;
      var items = element.Descendants(Rdf + "li").ToList();
      // The x-default alternative is preferred; failing that the first item, and an element with
      // no list gives its plain text.
      return items.Count == 0 ? element.Value : (items.FirstOrDefault(i => (string)i.Attribute(XNamespace.Xml + "lang") == "x-default") ?? items[0]).Value;
    }
  }
  private sealed record XmpBits(string Title, string Description, IReadOnlyList<string> People);

  /// <summary>An office file's own properties from <c>docProps/core.xml</c>: title, creator, last editor and creation date; null when the part is missing, too large or unreadable.</summary>
  public static DocumentFacts ReadOffice(Stream stream)
  {
    try
    {
      // leaveOpen keeps the caller's stream usable after the archive is disposed.
      using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
      var core = archive.GetEntry("docProps/core.xml");
      // A core part larger than 512 KiB is not loaded.
      if (core is null || core.Length > 512 * 1024) return null;
      using var input = core.Open();
      var document = XDocument.Load(input);
      // The creation date is turned to UTC, so a stamp with an offset and one in Z read the same.
      DateTime? created = DateTime.TryParse(Text(DcTerms + "created"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var when) ? when : null;
      return new DocumentFacts(Text(Dc + "title"), Text(Dc + "creator"), Text(Cp + "lastModifiedBy"), created);
      string Text(XName name) { var v = document.Root?.Element(name)?.Value; return v is { Length: > 0 } ? v.Trim() : null; }
    }
    catch (Exception exception) when (exception is InvalidDataException or IOException or XmlException or UnauthorizedAccessException) { return null; }
  }
}
