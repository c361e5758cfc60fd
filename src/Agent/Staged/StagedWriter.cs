using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent.Cad;

namespace RhinoAIRender.Agent.Staged
{
    /// <summary>
    /// What the running script sees as <c>global.dtb</c> — the ONLY way it can put geometry into the
    /// document while the agent has staged writing on (the default). <c>add</c>/<c>replace</c> carry a
    /// geometry object, which escapes via <c>Add()</c>'s explicit JS -> main-thread conversion;
    /// <c>delete</c> carries an id. Nothing here touches Rhino; every call just records an intent.
    ///
    /// These are instance methods (see MaterialsWriter for the same shape).
    /// </summary>
    public sealed class StagedWriter
    {
        /// <summary>
        /// <c>dtb.add(geometry, layer, name, attrs)</c> — the only supported way to add an object while
        /// staged writing is on. <c>geometry</c> escapes via Add()'s explicit JS -> main-thread conversion.
        /// </summary>
        public int add(object geometry, string layer = null, string name = null, object attrs = null)
        {
            // Every call, including one refused at capacity, returns the session's call index, or
            // -1 when refused, so the script keeps running either way.
            return Session.Stage(new StagedIntent
            {
                Kind     = StagedIntentKind.Add,
                Geometry = geometry,
                // A blank layer or name means "not given".
                Layer    = string.IsNullOrWhiteSpace(layer) ? null : layer,
                Name     = string.IsNullOrWhiteSpace(name) ? null : name,
                Attrs    = ToAttrs(attrs),
            });
        }

        /// <summary>Stage a new object (same as <see cref="add"/>).</summary>
        public int Add(object geometry, string layer = null, string name = null, object attrs = null)
            => add(geometry, layer, name, attrs);

        /// <summary>Delete an object the script readback-found in the LIVE document. Nonexistent id -> rejected.</summary>
        public int delete(object id)
        {
            // A null id stages an intent with a null TargetId; the committer decides what that
            // means, not this call.
            return Session.Stage(new StagedIntent { Kind = StagedIntentKind.Delete, TargetId = ToId(id) });
        }

        /// <summary>Delete the LIVE document's object for <paramref name="id"/>, regardless of type.</summary>
        public int Delete(object id) => delete(id);

        /// <summary>
        /// Replace the LIVE document's object <paramref name="id"/> with a same-type revision at the SAME
        /// index. A missing target or a type mismatch is a deterministic rejection (no change).
        /// </summary>
        public int replace(object id, object geometry)
        {
            // Target and geometry are recorded together; neither is checked here, so a type
            // mismatch only surfaces at commit.
            return Session.Stage(new StagedIntent { Kind = StagedIntentKind.Replace, TargetId = ToId(id), Geometry = geometry });
        }

        /// <summary>Replace the LIVE document's object <paramref name="id"/> with a same-type revision at the SAME index.</summary>
        public int Replace(object id, object geometry) => replace(id, geometry);

        /// <summary>Number of intents staged so far (capped at <see cref="Capacity"/>; overflow counts <see cref="StagedWriteSession.OverCap"/>).</summary>
        public int count => Session.Intents.Count;

        /// <inheritdoc cref="count"/>
        public int Count => count;

        /// <summary>The fixed maximum number of intents a script may stage (constant for the guide and tests).</summary>
        public int capacity => StagedWriteSession.MaxIntents;

        /// <inheritdoc cref="capacity"/>
        public int Capacity => capacity;

        /// <summary>
        /// One session per writer; everything staged lives here until the runner hands it to the
        /// committer.
        /// </summary>
        internal StagedWriteSession Session { get; } = new StagedWriteSession();

        // ---- argument normalization (JS values arrive as whatever Jurassic hands us) ------------------

        /// <summary>An id argument (Guid, "Guid" string, GUID string, or another object) -> canonical string.</summary>
        internal static string ToId(object id)
        {
            if (id == null) return null;
            // Guids are rendered in the hyphenated "D" form so every id path yields the same
            // canonical text.
            if (id is Guid g) return g.ToString("D");
            // Strings pass through untouched; length is clipped later by the session, not here.
            if (id is string s) return s;
            // Touching Rhino object properties can throw off the main thread; any failure falls
            // back to plain string conversion below.
            try
            {
                Rhino.DocObjects.RhinoObject ro = id as Rhino.DocObjects.RhinoObject;
                if (ro != null) return ro.Id.ToString("D");
                if (id is Rhino.DocObjects.ObjRef objRef) return objRef.ObjectId.ToString("D");
            }
            catch { }
            // Invariant culture keeps a numeric id from picking up locale separators.
            return Convert.ToString(id, CultureInfo.InvariantCulture);
        }

        /// <summary>attrs in any shape dtb accepts -> canonical pairs (dictionary or a sequence of key/value pairs).</summary>
        internal static Dictionary<string, string> ToAttrs(object attrs)
        {
            if (attrs == null) return null;
            var pairs = new List<KeyValuePair<string, string>>();
            if (attrs is System.Collections.IDictionary dict)
            {
                // Dictionary keys and values are stringified with the same invariant conversion as
                // ids.
                foreach (System.Collections.DictionaryEntry de in dict)
                    pairs.Add(new KeyValuePair<string, string>(Str(de.Key), Str(de.Value)));
            }
            else if (attrs is IEnumerable<KeyValuePair<string, string>> pairsStr)
            {
                foreach (var kv in pairsStr) pairs.Add(kv);
            }
            else if (attrs is IEnumerable<KeyValuePair<string, object>> pairsObj)
            {
                foreach (var kv in pairsObj) pairs.Add(new KeyValuePair<string, string>(kv.Key, Str(kv.Value)));
            }
            else
            {
                // Returning null means "no attrs", identical to passing none at all.
                return null; // unsupported shape: ignore, never throw from a script method
            }
            // Normalizing here and again in Stage is harmless: the rules are idempotent, so the
            // second pass changes nothing.
            return StagedWriteSession.NormalizeAttrs(pairs);
        }

        private static string Str(object v)
        {
            if (v == null) return null;
            // A null value stays null here and becomes an empty string during normalization.
            if (v is string s) return s;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
