using System.Text;

namespace DesktopMail.Core;

/// <summary>One message's header block. <paramref name="Truncated"/> is true when the block was
/// at least 1 MB and cut short, so a reader holding a malicious message cannot exhaust memory.</summary>
public sealed record HeaderText(string Text, bool Truncated);

public static class MessageHeaders
{
    private const int MaxBytes = 1_048_576;

    // Reads up to the blank line that ends the header block and decodes it as UTF-8,
    // falling back to Latin-1 when the bytes are not valid UTF-8.
    public static async Task<HeaderText> ReadAsync(string path, CancellationToken ct = default)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, FileOptions.Asynchronous);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        // tail keeps the last four bytes read, with the newest byte lowest.
        uint tail = 0;
        bool ended = false;
        while (!ended && output.Length < MaxBytes)
        {
            int read = await file.ReadAsync(buffer, ct);
            if (read == 0) break;
            for (int i = 0; i < read && output.Length < MaxBytes; i++)
            {
                byte b = buffer[i];
                output.WriteByte(b);
                tail = (tail << 8) | b;
                // A message starting with LF or CRLF has an empty header. Otherwise CRLFCRLF or
                // LFLF ends the block, and those terminating line breaks are cut from the output.
                int cut = output.Length == 1 && b == '\n' ? 1
                    : output.Length == 2 && tail == 0x0D0A ? 2
                    : tail == 0x0D0A0D0A && output.Length >= 4 ? 4
                    : (tail & 0xFFFF) == 0x0A0A && output.Length >= 2 ? 2 : 0;
                if (cut > 0)
                {
                    output.SetLength(output.Length - cut);
                    ended = true;
                    break;
                }
            }
        }
        var bytes = output.ToArray();
        string text;
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }
        // Truncated is set only when the cap is reached before the end was found. A short file
        // with no blank line is returned whole and is not marked truncated.
        return new(text, Truncated: !ended && output.Length == MaxBytes);
    }
}
