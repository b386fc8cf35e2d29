using System.Text;
using System.Text.RegularExpressions;

namespace Molds.Core.Bios.Nvram;

/// <summary>
/// One "Setup Question" block from an AMI HII script export.
/// </summary>
public sealed record AmiHiiBlock(int Index, string QuestionName, string Text);

/// <summary>
/// A parsed AMI HII script export. The header and the text of every block
/// are kept verbatim.
/// </summary>
public sealed class AmiHiiScript
{
    /// <summary>
    /// Question names map to every block that carries them, in file order, because one name can
    /// appear several times in an export.
    /// </summary>
    private readonly Dictionary<string, List<AmiHiiBlock>> _byName;

    internal AmiHiiScript(string header, IReadOnlyList<AmiHiiBlock> blocks, string newLine, Encoding encoding, bool byteOrderMark)
    {
        Header = header;
        Blocks = blocks;
        NewLine = newLine;
        Encoding = encoding;
        ByteOrderMark = byteOrderMark;
        _byName = new Dictionary<string, List<AmiHiiBlock>>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in blocks)
        {
            // A repeated name adds to the existing list rather than replacing it, so Find returns
            // all duplicates.
            if (!_byName.TryGetValue(block.QuestionName, out var list))
                _byName[block.QuestionName] = list = [];

            list.Add(block);
        }
    }

    /// <summary>Everything before the first "Setup Question" line, verbatim.</summary>
    public string Header { get; }

    /// <summary>Setup Question blocks in file order.</summary>
    public IReadOnlyList<AmiHiiBlock> Blocks { get; }

    /// <summary>Line ending used throughout the file (CRLF or LF).</summary>
    public string NewLine { get; }

    /// <summary>The script's character encoding (detected, original preserved).</summary>
    public Encoding Encoding { get; }

    /// <summary>Whether the original file carried an encoding preamble.</summary>
    public bool ByteOrderMark { get; }

    /// <summary>Blocks whose "Setup Question" name matches, ignoring case.</summary>
    public IReadOnlyList<AmiHiiBlock> Find(string questionName)
        => _byName.TryGetValue(questionName.Trim(), out var list) ? list : new List<AmiHiiBlock>();

    /// <summary>Encodes the script back to bytes, restoring the original preamble.</summary>
    public byte[] Encode(string text)
    {
        var body = Encoding.GetBytes(text);
        if (!ByteOrderMark)
            return body;

        // The UTF-16 and UTF-8 marks are written out explicitly because the encodings built by the
        // parser are created without a preamble, so GetPreamble would return nothing for them.
        var preamble = Encoding.CodePage switch
        {
            1200 => new byte[] { 0xFF, 0xFE },
            1201 => new byte[] { 0xFE, 0xFF },
            65001 => new byte[] { 0xEF, 0xBB, 0xBF },
            _ => Encoding.GetPreamble()
        };

        // A file read with a mark but re-encoded with an encoding that has no preamble cannot
        // reproduce the original bytes, so this throws instead of silently dropping the mark.
        if (preamble.Length == 0)
            throw new InvalidDataException("The acquired byte-order mark cannot be encoded.");

        var content = new byte[preamble.Length + body.Length];
        int o = 0;
        preamble.AsSpan().CopyTo(content.AsSpan(o, preamble.Length)); o += preamble.Length;
        body.AsSpan().CopyTo(content.AsSpan(o, body.Length)); o += body.Length;

        return content;
    }
}

public static partial class AmiHiiScriptParser
{
    // The question name runs to the end of the header line
    [GeneratedRegex(@"^Setup Question\s*=\s*(?<name>[^\r\n]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex QuestionLine();

    // Split before each question header, keeping the header at the head of its block
    [GeneratedRegex(@"(?=^Setup Question\s*=)", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex BlockSplit();

    /// <summary>Reads and parses an export file (preserves its original encoding).</summary>
    public static AmiHiiScript Parse(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var (encoding, byteOrderMark, preambleLength) = DetectEncoding(content);
        // The preamble bytes are skipped so the mark never appears as a character in the text.
        var text = encoding.GetString(content, preambleLength, content.Length - preambleLength);
        return Parse(text, encoding, byteOrderMark);
    }

    /// <summary>Parses export text; <paramref name="encoding"/> defaults to UTF-8.</summary>
    public static AmiHiiScript Parse(string text, Encoding? encoding = null, bool byteOrderMark = false)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The split is a zero-width lookahead, so no text is lost and joining the header and all
        // blocks gives back the input.
        var parts = BlockSplit().Split(text);
        // The first part that truly starts with a question line marks where the blocks begin;
        // leading whitespace is allowed before it.
        var first = Array.FindIndex(parts, part =>
            QuestionLine().IsMatch(part)
            && part.TrimStart().StartsWith("Setup Question", StringComparison.OrdinalIgnoreCase));

        if (first < 0)
            throw new InvalidDataException("The file has no Setup Question blocks; it is not an AMI HII script export.");

        // Everything before the first block, possibly several parts, becomes the header unchanged.
        var header = string.Concat(parts.Take(first));
        var blocks = new List<AmiHiiBlock>();

        foreach (var part in parts.Skip(first))
        {
            var name = QuestionLine().Match(part);

            if (name.Success)
            {
                // The index is the count of blocks already added, so indexes are contiguous from
                // zero and follow file order.
                blocks.Add(new AmiHiiBlock(blocks.Count, CleanQuestionName(name.Groups["name"].Value), part));
            }
        }

        // A single CRLF anywhere makes the whole file count as CRLF; otherwise LF is assumed,
        // including for empty or one-line text.
        var newLine = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        return new AmiHiiScript(header, blocks, newLine, encoding ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), byteOrderMark);
    }

    // "Setup Question = PCIE Root Port7/10/13/16/ASPM // comment" -> "PCIE Root Port7/10/13/16/ASPM"
    public static string CleanQuestionName(string raw)
    {
        var name = raw;
        // Only the first "//" is cut, so a name that itself contains "//" is truncated there.
        var comment = name.IndexOf("//", StringComparison.Ordinal);
        if (comment >= 0)
            name = name[..comment];

        return name.Trim();
    }

    private static (Encoding Encoding, bool HadByteOrderMark, int PreambleLength) DetectEncoding(byte[] content)
    {
        if (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
            return (new UTF8Encoding(false), true, 3);

        if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
            return (new UnicodeEncoding(bigEndian: false, byteOrderMark: false), true, 2);

        if (content.Length >= 2 && content[0] == 0xFE && content[1] == 0xFF)
            return (new UnicodeEncoding(bigEndian: true, byteOrderMark: false), true, 2);

        // Strict UTF-8 fails on invalid byte sequences; Latin-1 round-trips
        // any byte sequence, so it is the safe fallback.
        try
        {
            // The file is decoded once strictly only to check validity; the result is discarded
            // and a lenient encoding is returned.
            _ = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(content);
            return (new UTF8Encoding(false), false, 0);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to one character, so decoding and re-encoding never change
            // the bytes.
            return (Encoding.Latin1, false, 0);
        }
    }
}
