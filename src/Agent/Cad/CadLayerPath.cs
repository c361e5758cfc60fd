using System;
using System.Collections.Generic;
using System.Text;

namespace RhinoAIRender.Agent.Cad
{
    // Layer-hierarchy sanitizer + "::"-path validator.
    public static class CadLayerPath
    {
        public const string Separator = "::";
        public const int MaxComponentChars = 60;
        public const int MaxComponents = 8;
        public const string Fallback = "drawing";
        /// <summary>
        /// Characters that cannot appear in a layer name component; ':' is included so a single
        /// component can never contain the separator.
        /// </summary>
        const string Illegal = "\\/:*?\"<>|";

        // Control chars → space; illegal chars → '_'; whitespace runs
        // collapsed to one space, then trimmed and capped in length.
        // An all-illegal component becomes underscores, NOT Fallback.
        public static string SanitizeComponent(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return Fallback;
            var sb = new StringBuilder(raw.Length);
            bool lastWasSpace = false;
            foreach (char c in raw)
            {
                char mapped;
                // Control characters become spaces, so they merge with nearby whitespace instead
                // of vanishing.
                if (char.IsControl(c)) mapped = ' ';
                else if (Illegal.IndexOf(c) >= 0) mapped = '_';
                else mapped = c;

                // Only spaces count here because tabs are control characters and are already
                // mapped; so " a \t b " becomes "a b".
                if (mapped == ' ' || mapped == '\t') // whitespace-only runs → one space
                {
                    if (!lastWasSpace) { lastWasSpace = true; sb.Append(' '); }
                    continue;
                }
                lastWasSpace = false;
                sb.Append(mapped);
            }
            var s = sb.ToString().Trim();
            // The text is trimmed again after cutting, because the cut at 60 characters can land
            // just after a space.
            if (s.Length > MaxComponentChars) s = s.Substring(0, MaxComponentChars).Trim();
            // Only input that is empty or all whitespace/control falls back to "drawing"; for
            // example "***" becomes "___".
            return s.Length == 0 ? Fallback : s;
        }

        // Splits on the separator, sanitizes each component (at most
        // MaxComponents), drops empties, rejoins with "::".
        // Empty or separator-only → Fallback. Never throws.
        public static string SanitizePath(string raw)
        {
            var parts = Split(raw);
            var kept = new List<string>(parts.Count);
            foreach (var p in parts)
            {
                if (kept.Count >= MaxComponents) break;
                var c = SanitizeComponent(p);
                if (c.Length != 0) kept.Add(c);
            }
            return kept.Count == 0 ? Fallback : string.Join(Separator, kept.ToArray());
        }

        // No separator → one component. Components trimmed; empty
        // components dropped.
        public static List<string> Split(string path)
        {
            var parts = new List<string>();
            if (string.IsNullOrEmpty(path)) return parts;
            // With StringSplitOptions.None, "A::::B" yields an empty middle piece, which is
            // dropped below.
            string[] raw = path.Split(new[] { Separator }, StringSplitOptions.None);
            foreach (var p in raw)
            {
                // A single colon is not a separator, so "A:B" stays one component here.
                if (p == null) continue;
                var c = p.Trim();
                if (c.Length > 0) parts.Add(c);
            }
            return parts;
        }

        // Sanitized canonical form: each component sanitized and rejoined,
        // excess components beyond MaxComponents dropped.
        public static string Canonical(string path)
        {
            var parts = Split(path);
            var kept = new List<string>(parts.Count);
            foreach (var p in parts)
            {
                if (kept.Count >= MaxComponents) break;
                kept.Add(SanitizeComponent(p));
            }
            return string.Join(Separator, kept.ToArray());
        }

        // The path must be written exactly — no sanitization rescues it.
        // Valid iff non-empty, no CR/LF, at most MaxComponents components of
        // at most MaxComponentChars each without control or illegal chars,
        // and equal to its own canonical form ("A::::B" is rejected as
        // written, not normalized).
        public static bool TryValidatePath(string path, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(path)) { error = "must not be empty"; return false; }
            if (path.IndexOf('\n') >= 0 || path.IndexOf('\r') >= 0) { error = "must be a single line"; return false; }

            // Raw component check first: an over-long component would
            // otherwise survive into the canonical form unchanged.
            var parts = Split(path);
            if (parts.Count == 0) { error = "must contain at least one layer name"; return false; }
            if (parts.Count > MaxComponents) { error = "must have at most " + MaxComponents + " levels separated by \"::\""; return false; }
            foreach (var p in parts)
            {
                if (p.Length > MaxComponentChars) { error = "layer name \"" + Clip(p) + "\" is longer than " + MaxComponentChars + " characters"; return false; }
                foreach (char c in p)
                {
                    if (char.IsControl(c)) { error = "layer names must not contain control characters"; return false; }
                    if (Illegal.IndexOf(c) >= 0) { error = "layer name \"" + Clip(p) + "\" must not contain \\ / : * ? \" < > |"; return false; }
                }
            }

            // Trimming and whitespace collapsing in Canonical make " A" or "A  B" differ from the
            // input, so they are rejected.
            var canonical = Canonical(path);
            if (!string.Equals(path, canonical, StringComparison.Ordinal))
            {
                error = "must be written exactly as \"" + Clip(canonical) + "\" (no empty \"::\" levels, no leading/trailing \"::\", no leading/trailing or repeated whitespace)";
                return false;
            }
            return true;
        }

        // Empty root → the leaf itself (no leading separator).
        public static string Combine(string root, string leaf)
        {
            return string.IsNullOrEmpty(root) ? leaf : root + Separator + leaf;
        }

        // "CAD::" + SanitizeComponent(fileLabel) + "::3D". A label that
        // sanitizes to nothing yields the Fallback component.
        public static string DefaultRoot(string fileLabel)
        {
            // This is a three-level path, one level deeper than the "CAD::<label>" layer the
            // importer creates.
            return ImportRoot + Separator + SanitizeComponent(fileLabel) + Separator + "3D";
        }

        const string ImportRoot = "CAD";

        static string Clip(string s)
        {
            // Error messages quote at most 32 characters followed by an ellipsis.
            return s == null ? "" : (s.Length > 32 ? s.Substring(0, 32) + "…" : s);
        }
    }
}
