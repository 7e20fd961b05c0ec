using System.Text;

namespace DesktopMail.Core;

internal static class RtfPlain
{
    /// <summary>
    /// Once one of these words is seen, the rest of its group is skipped until the matching brace
    /// closes.
    /// </summary>
    static readonly HashSet<string> Skipped = new(StringComparer.Ordinal) { "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "footer", "listtable", "listoverridetable", "rsidtbl", "generator", "xmlnstbl", "themedata", "colorschememapping", "latentstyles", "datastore" };
    public static string ToText(string rtf)
    {
        // groups saves the outer skip state at '{' and restores it at '}'. An unmatched '}' resets
        // skip to false.
        var text = new StringBuilder(); var groups = new Stack<bool>();
        bool skip = false; int ignore = 1, pendingSkip = 0;
        for (int i = 0; i < rtf.Length; i++)
        {
            char ch = rtf[i];
            if (ch == '{') { groups.Push(skip); continue; }
            if (ch == '}') { skip = groups.Count > 0 && groups.Pop(); continue; }
            if (ch == '\\')
            {
                if (i + 1 >= rtf.Length) break;
                char c = rtf[i + 1];
                if (c is '\\' or '{' or '}') { if (!skip) Emit(c); i++; continue; }
                if (c == '*') { skip = true; i++; continue; }
                if (c == '\'' && i + 3 < rtf.Length)
                {
                    if (!skip && byte.TryParse(rtf.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
                        Emit(Encoding.Latin1.GetString([b])[0]);
                    i += 3; continue;
                }
                // A control word is its letters, then an optional signed number, then at most one
                // space that belongs to it. i is set to end-1 because the loop increments it.
                int start = i + 1, end = start; while (end < rtf.Length && char.IsAsciiLetter(rtf[end])) end++;
                string word = rtf[start..end]; int numberStart = end;
                if (end < rtf.Length && (rtf[end] == '-' || char.IsAsciiDigit(rtf[end]))) { end++; while (end < rtf.Length && char.IsAsciiDigit(rtf[end])) end++; }
                int.TryParse(rtf.AsSpan(numberStart, end - numberStart), out int number);
                if (end < rtf.Length && rtf[end] == ' ') end++;
                i = end - 1;
                if (word.Length == 0) continue;
                if (Skipped.Contains(word)) { skip = true; continue; }
                if (skip) continue;
                switch (word)
                {
                    case "par": case "row": case "line": text.Append('\n'); break;
                    case "tab": case "cell": text.Append('\t'); break;
                    case "uc": ignore = number; break;
                    case "u": text.Append((char)(number < 0 ? number + 65536 : number)); pendingSkip = ignore; break;
                    case "emdash": text.Append('—'); break; case "endash": text.Append('–'); break;
                    case "bullet": text.Append('•'); break; case "lquote": text.Append('‘'); break;
                    case "rquote": text.Append('’'); break; case "ldblquote": text.Append('“'); break; case "rdblquote": text.Append('”'); break;
                }
                continue;
            }
            // Raw line breaks are only source formatting; line breaks in the output come only from
            // \par, \row and \line.
            if (ch is '\r' or '\n') continue;
            if (!skip) Emit(ch);
        }
        return text.ToString().Trim();

        void Emit(char ch)
        {
            if (pendingSkip > 0) { pendingSkip--; return; }
            text.Append(ch);
        }
    }
}
