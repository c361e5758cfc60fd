using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Staged
{
    /// <summary>
    /// Staged-authoring state — pure, Rhino-free — and the script-thread half of the two-phase model.
    ///
    /// A script never writes to the document directly; it stages intents (add / delete / replace) at a
    /// FIXED capacity, every call is counted including the refused ones (a dropped add must stay
    /// visible to the agent's count reconciliation), and attrs/ids/names are normalized at stage time.
    /// The commit happens elsewhere.
    /// </summary>
    public sealed class StagedWriteSession
    {
        /// <summary>Fixed per-run capacity. A CONSTANT (not document units) so the behaviour does not vary
        /// with model complexity.</summary>
        public const int MaxIntents = 5000;

        /// <summary>Bounded attrs per intent: 32 pairs, key ≤ 64 chars, value ≤ 512 chars, truncated (never
        /// "rejected", so a long note is not a staging failure).</summary>
        public const int MaxAttrsPerItem = 32;
        /// <summary>Attr key length cap (characters).</summary>
        public const int MaxAttrKeyChars = 64;
        /// <summary>Attr value length cap (characters).</summary>
        public const int MaxAttrValueChars = 512;
        /// <summary>Object name length cap (characters); longer names are truncated (names are not identity).</summary>
        public const int MaxNameChars = 256;
        /// <summary>Layer path length cap (characters).</summary>
        public const int MaxLayerChars = 512;
        /// <summary>Target id string cap (characters) — generous for an id, bounds a pathological argument.</summary>
        public const int MaxIdChars = 64;

        /// <summary>
        /// Only accepted intents live here; refused calls exist only in the counters.
        /// </summary>
        private readonly List<StagedIntent> _intents = new List<StagedIntent>();

        /// <summary>Staging calls seen (accepted + rejected, including capacity overflow).</summary>
        public int Calls { get; private set; }

        /// <summary>Calls refused at capacity (subset of <see cref="Calls"/>).</summary>
        public int OverCap { get; private set; }

        /// <summary>Accepted intents, in staging order (index == position).</summary>
        public IReadOnlyList<StagedIntent> Intents => _intents;

        /// <summary>True once any call was made.</summary>
        public bool Used => Calls > 0;

        /// <summary>
        /// Stage one intent. Every call is counted and gets its call index; the index is returned, or -1
        /// when the intent is refused at capacity (counted in <see cref="OverCap"/>), so the script stays
        /// alive. Throws only for a null intent.
        /// </summary>
        public int Stage(StagedIntent intent)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            // The index is taken before the capacity test, so a refused call still consumes an
            // index and indexes stay gap-free across all calls.
            int index = Calls++;
            intent.Index = index;
            // At capacity the intent is neither clipped nor stored; only OverCap records it.
            if (_intents.Count >= MaxIntents) { OverCap++; return -1; }
            intent.Name     = Clip(intent.Name, MaxNameChars);
            intent.Layer    = Clip(intent.Layer, MaxLayerChars);
            intent.TargetId = Clip(intent.TargetId, MaxIdChars);
            // Attrs are re-normalized so intents built without ToAttrs obey the same bounds.
            intent.Attrs    = NormalizeAttrs(intent.Attrs);
            _intents.Add(intent);
            return index;
        }

        /// <summary>Canonicalize attrs: ordinal keys (a later duplicate overwrites), bound pair count,
        /// key/value lengths. Deterministic; null/empty stays null.</summary>
        public static Dictionary<string, string> NormalizeAttrs(IEnumerable<KeyValuePair<string, string>> raw)
        {
            if (raw == null) return null;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> kv in raw)
            {
                string k = Clip(kv.Key, MaxAttrKeyChars);
                // Empty keys are dropped; a key that only becomes a duplicate after clipping
                // overwrites the earlier one.
                if (string.IsNullOrEmpty(k)) continue;
                // Once 32 keys exist, new keys are ignored, but existing ones can still change, so
                // the last value wins.
                if (d.ContainsKey(k) || d.Count < MaxAttrsPerItem) // bounded; existing keys may still be updated
                    d[k] = Clip(kv.Value, MaxAttrValueChars) ?? "";
            }
            // An all-empty input collapses to null so "no attrs" has a single representation.
            return d.Count == 0 ? null : d;
        }

        private static string Clip(string s, int max)
        {
            if (s == null) return null;
            // Substring counts UTF-16 units, so a clip can split a surrogate pair.
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
