/*
 * Converts between XElement trees and the WBXML bytes used by Exchange ActiveSync. Element names
 * carry the code page and token as P{page}T{tag}, so Encode parses them back and Decode builds
 * them directly. Binary payloads travel as byte[] annotations rather than text. Encode writes a
 * fixed header and then recurses, emitting a page switch only when the page changes. Decode walks
 * the tokens with a stack of open elements and enforces size, nesting and structure limits.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace DesktopMail.Core;

public static class EasWire
{
    // Every element name is P{codePage}T{token}, so no tag tables are needed.
    public static XName Name(int page, int tag) => $"P{page}T{tag}";

    public static XElement E(int page, int tag, params object[] content)
    {
        return new XElement(Name(page, tag), content);
    }

    public static XElement Binary(int page, int tag, byte[] content)
    {
        // Mark binary content so the encoder emits WBXML opaque data precisely
        // when the caller intended it and never guesses from the XML text value.
        var element = E(page, tag);
        element.AddAnnotation(content);
        return element;
    }

    public static byte[] Encode(XElement root)
    {
        using var output = new MemoryStream();
        // WBXML header: version 1.3 (0x03), unknown public id (1), charset 106 (UTF-8) and an
        // empty string table; Decode accepts exactly these values.
        output.Write([0x03, 0x01, 0x6A, 0x00]);
        // Starting at page 0 means a page-0 root needs no switch token.
        int currentPage = 0;
        Write(root, output, ref currentPage);
        return output.ToArray();
    }

    public static XElement Decode(byte[] bytes)
    {
        // Inputs above 70 MiB are rejected before any parsing.
        if (bytes.Length > 70 * 1024 * 1024) throw new InvalidDataException("EAS response exceeds limit.");
        int position = 0;
        byte Read()
        {
            if (position >= bytes.Length) throw new InvalidDataException("Truncated EAS data.");
            return bytes[position++];
        }

        int Number()
        {
            int result = 0;
            // WBXML integers are Base128; five bytes is sufficient for a 31-bit value.
            for (int i = 0; i < 5; i++)
            {
                byte b = Read();
                // checked makes values that overflow int throw; e.g. bytes 0x81 0x00 give 1*128+0
                // = 128.
                result = checked(result * 128 + (b & 0x7F));
                if (b < 0x80) return result;
            }
            throw new InvalidDataException("Invalid EAS integer.");
        }

        // The header is read in the order Encode writes it; a nonzero string table length is
        // rejected, so string-table references never have to be resolved.
        if (Read() != 0x03 || Number() != 1 || Number() != 106 || Number() != 0)
            throw new InvalidDataException("Unsupported EAS header.");
        var stack = new Stack<XElement>();
        XElement? root = null;
        int page = 0;
        while (position < bytes.Length)
        {
            byte token = Read();
            // 0x00 sets the code page for every following tag until the next switch.
            if (token == 0x00) { page = Read(); continue; }
            // 0x01 closes the innermost open element; an end with nothing open is an error.
            if (token == 0x01)
            {
                if (!stack.TryPop(out _)) throw new InvalidDataException("Unexpected EAS end.");
                continue;
            }
            // 0x03 is inline null-terminated text, and 0xC3 is opaque data with a Base128 length
            // prefix.
            if (token is 0x03 or 0xC3)
            {
                bool opaque = token == 0xC3;
                // A data field needs an open parent that has no child elements and no earlier
                // opaque data.
                if (!stack.TryPeek(out var parent) || parent.Annotation<byte[]>() is not null || parent.HasElements)
                    throw new InvalidDataException("Invalid EAS data field.");
                if (!opaque)
                {
                    // MIME message text may contain bytes that are not valid
                    // UTF-8. Keep those exact bytes for body data.
                    int zero = position;
                    while (Read() != 0) { }
                    // Only for root P20T5 with a P17T11 child of P17T10 are the raw bytes kept as
                    // an annotation instead of decoded text.
                    if (root?.Name == Name(20, 5) && parent.Name == Name(17, 11) && parent.Parent?.Name == Name(17, 10))
                    {
                        if (parent.Nodes().Any()) throw new InvalidDataException("Mixed EAS MIME data.");
                        parent.AddAnnotation(bytes.AsSpan(zero, position - zero - 1).ToArray());
                        continue;
                    }
                    // Strict UTF-8 decoding throws on invalid bytes here; e.g. "ab\0" starting at
                    // zero=10 leaves position at 13, so the length 13-10-1 = 2 excludes the
                    // terminator.
                    string text = new UTF8Encoding(false, true).GetString(bytes, zero, position - zero - 1);
                    parent.Add(new XText(text));
                    continue;
                }
                int length = Number();
                // Comparing against the remaining bytes stops reads past the buffer, and opaque
                // data cannot be mixed with earlier text.
                if (length > bytes.Length - position || parent.Nodes().Any()) throw new InvalidDataException("Truncated EAS binary field.");
                parent.AddAnnotation(bytes.AsSpan(position, length).ToArray()); position += length;
                continue;
            }
            // Tags with the attribute bit (0x80) and control values below 5 are rejected; the low
            // six bits give the tag, so 0x45 is tag 5 with content.
            if ((token & 0x80) != 0 || (token & 0x3F) < 0x05) throw new InvalidDataException("Unsupported EAS token.");
            var element = E(page, token & 0x3F);
            if (stack.TryPeek(out var current)) current.Add(element);
            else if (root is null) root = element;
            else throw new InvalidDataException("Multiple EAS roots.");
            // Bit 0x40 means the element has content and stays open until its 0x01 end; without
            // it, the element is complete at once.
            if ((token & 0x40) != 0)
            {
                if (stack.Count >= 64) throw new InvalidDataException("EAS nesting limit.");
                stack.Push(element);
            }
        }
        // Every opened element must be closed, and an empty body has no root.
        if (stack.Count != 0 || root is null) throw new InvalidDataException("Incomplete EAS document.");
        return root;
    }

    private static void WriteNumber(int value, MemoryStream output)
    {
        // Collects 7-bit groups least significant first, then writes them most significant first
        // with the continuation bit on all but the last; e.g. 300 becomes 0x82 0x2C, and 0 becomes
        // a single 0x00.
        Span<byte> bytes = stackalloc byte[5];
        int count = 0;
        do { bytes[count++] = (byte)(value & 0x7F); value >>= 7; } while (value > 0);
        for (int i = count - 1; i >= 0; i--) output.WriteByte((byte)(bytes[i] | (i > 0 ? 0x80 : 0)));
    }

    private static void Write(XElement node, MemoryStream output, ref int currentPage)
    {
        // Parsing relies on the P{page}T{tag} form that Name produces; other names fail here.
        var split = node.Name.LocalName[1..].Split('T');
        int page = int.Parse(split[0]), tag = int.Parse(split[1]);
        if (page is < 0 or > 255 || tag is < 5 or > 63) throw new InvalidDataException("Invalid EAS code page or token.");
        // A switch is emitted only when the page differs from the last one written, and the ref
        // parameter carries that state across the recursion.
        if (page != currentPage) { output.WriteByte(0x00); output.WriteByte((byte)page); currentPage = page; }
        var data = node.Annotation<byte[]>();
        bool hasContent = data != null || node.Nodes().Any();
        output.WriteByte((byte)(tag | (hasContent ? 0x40 : 0)));
        if (!hasContent) return;
        // An annotated byte[] takes precedence, and any text or child nodes of that element are
        // not written.
        if (data != null)
        {
            output.WriteByte(0xC3); WriteNumber(data.Length, output); output.Write(data); output.WriteByte(0x01); return;
        }
        foreach (var child in node.Nodes())
        {
            if (child is XElement element) { Write(element, output, ref currentPage); continue; }
            if (child is not XText text) throw new InvalidDataException("Unsupported EAS content.");
            if (text.Value.Contains('\0')) throw new InvalidDataException("NUL in EAS text.");
            // Text goes out as a null-terminated inline string, which is why an embedded NUL is
            // refused above.
            output.WriteByte(0x03); output.Write(Encoding.UTF8.GetBytes(text.Value)); output.WriteByte(0);
        }
        output.WriteByte(0x01);
    }
}
