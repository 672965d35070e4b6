using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;
using weldaRo.Core.Domain;

namespace weldaRo.Protocols.XmlTv;

/// <summary>
/// Streams XMLTV programme records without materialising the full guide.
/// </summary>
public sealed class XmlTvParser
{
    /// <summary>
    /// Parses XMLTV programmes from <paramref name="stream"/> one at a time.
    /// </summary>
    public async IAsyncEnumerable<Programme> ParseAsync(
        Stream stream,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // DTDs are refused and no resolver is set, so external entities never load; documents over
        // 512 Mi characters fail.
        var settings = new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 512L * 1024 * 1024
        };

        using var reader = XmlReader.Create(stream, settings);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (reader.NodeType != XmlNodeType.Element || reader.Name != "programme")
                continue;

            var channelId = reader.GetAttribute("channel") ?? string.Empty;
            if (!TryParseDate(reader.GetAttribute("start"), out var start) ||
                !TryParseDate(reader.GetAttribute("stop"), out var stop))
            {
                // Closing an unread subtree leaves the reader on this programme's end tag, as below,
                // so its title and desc are never read as separate nodes, the entry is dropped and
                // the loop's next read reaches a programme that follows at once.
                reader.ReadSubtree().Dispose();
                continue;
            }

            // Reading through a subtree keeps the outer reader from running past this programme's
            // end tag; disposing it leaves the reader on that end tag.
            using var subtree = reader.ReadSubtree();
            // Kept when no title child exists; a repeated title or desc overwrites the earlier
            // one, so the last wins.
            var title = "Untitled";
            string? description = null;

            // Reading an element's content already moves to the next node, so only other nodes
            // call ReadAsync; a desc right after its title is then not skipped.
            while (!subtree.EOF)
            {
                if (subtree.NodeType == XmlNodeType.Element && subtree.Name == "title")
                    title = await subtree.ReadElementContentAsStringAsync().ConfigureAwait(false);
                else if (subtree.NodeType == XmlNodeType.Element && subtree.Name == "desc")
                    description = await subtree.ReadElementContentAsStringAsync().ConfigureAwait(false);
                else
                    await subtree.ReadAsync().ConfigureAwait(false);
            }

            yield return new Programme(channelId, title, start, stop, description);
        }
    }

    /// <summary>
    /// Accepts yyyyMMddHHmmss, optionally followed by a space and a UTC offset;
    /// without an offset the time is taken as UTC.
    /// </summary>
    private static bool TryParseDate(string? value, out DateTimeOffset result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var text = value.Trim();
        var spaceIndex = text.IndexOf(' ');

        var datePart = spaceIndex >= 0 ? text[..spaceIndex] : text;
        // A value like "+01 00" loses its inner spaces and parses as "+0100"; with no offset,
        // "+0000" makes the time UTC.
        var offsetPart = spaceIndex >= 0 ? text[(spaceIndex + 1)..].Replace(" ", string.Empty) : "+0000";

        if (DateTimeOffset.TryParseExact(
                datePart + " " + offsetPart,
                "yyyyMMddHHmmss zzz",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result))
        {
            return true;
        }

        // Fallback for a trailing part the zone pattern rejects: only a bare 14-digit string can
        // succeed here, read as UTC.
        return DateTimeOffset.TryParseExact(
            datePart,
            "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out result);
    }
}
