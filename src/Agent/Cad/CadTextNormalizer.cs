/*
 * Expands %% control codes in drawing text into symbols and folds line breaks and tabs to spaces;
 * TryParseNumber runs Normalize first, so "%%c250 mm" reads as "⌀250 mm" and yields 250.
 */
using System.Globalization;
using System.Text;

namespace RhinoAIRender.Agent.Cad;

// Expands the %% control codes of drawing text and folds line breaks and
// tabs to spaces.
public static class CadTextNormalizer
{
    public static string Normalize(string? s)
    {
        // Null or empty input comes back unchanged, null included.
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            // A '%' not followed by '%' and a third character, including a trailing "%%", is
            // copied literally.
            if (c != '%' || i + 2 >= s.Length || s[i + 1] != '%')
            {
                sb.Append(Fold(c));
                i++;
                continue;
            }
            char d = s[i + 2];
            if (d == 'c' || d == 'C') { sb.Append('\u2300'); i += 3; continue; }
            if (d == 'd' || d == 'D') { sb.Append('\u00B0'); i += 3; continue; }
            if (d == 'p' || d == 'P') { sb.Append('\u00B1'); i += 3; continue; }
            if (d == 'u' || d == 'U' || d == 'o' || d == 'O') { i += 3; continue; } // underline/overline toggles
            if (d == '%') { sb.Append('%'); i += 3; continue; }
            // Up to three digits form a decimal code; "%%0379" reads 37, appends '%', and the
            // leftover '9' is copied next.
            if (d >= '0' && d <= '9')
            {
                int j = i + 2, code = 0;
                for (int k = 0; j < s.Length && k < 3 && s[j] >= '0' && s[j] <= '9'; j++, k++)
                    code = code * 10 + (s[j] - '0');
                if (code == 152) sb.Append('\u00B2');      // superscript two
                else if (code == 153) sb.Append('\u00B3'); // superscript three
                else if (code >= 32 && code < 127) sb.Append((char)code);
                else sb.Append('?');
                i = j;
                continue;
            }
            // For an unknown code such as "%%x" only the first '%' is emitted here, and the
            // following passes copy "%x" literally.
            sb.Append(Fold(c));
            i++;
        }
        return sb.ToString();
    }

    static char Fold(char c) => (c == '\r' || c == '\n' || c == '\t') ? ' ' : c;

    // First run of digits / points (with an optional leading sign), parsed
    // invariantly.
    public static bool TryParseNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrEmpty(text)) return false;
        var t = Normalize(text);
        int start = -1, end = -1;
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            // A sign counts only before the run starts, so "12-5" stops at "12".
            bool numChar = (c >= '0' && c <= '9') || c == '.' || ((c == '-' || c == '+') && start < 0);
            if (numChar) { if (start < 0) start = i; end = i; }
            else if (start >= 0) break;
        }
        if (start < 0) return false;
        // Trailing points are trimmed, so "3." parses as 3; a lone sign or "1.2.3" fails the
        // parse.
        var core = t.Substring(start, end - start + 1).TrimEnd('.');
        if (core.Length == 0) return false;
        return double.TryParse(core, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
