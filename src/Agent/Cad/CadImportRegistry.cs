using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoAIRender.Agent.Cad
{
    // Per-import bookkeeping returned to the caller as `import_id`.
    //
    // ObjectIds is the set of every object a completed import created,
    // captured on the UI thread by diffing the document's ids against a
    // pre-Import snapshot.
    public sealed class CadImportEntry
    {
        public string ImportId;
        public uint DocSerial;
        public string FileLabel;
        public string Ext;
        public int ReadMs; // total import cost (off-thread parse and staging + on-thread import), informational only
        public string ParentLayer;
        public DateTime CreatedUtc;
        public HashSet<Guid> ObjectIds = new HashSet<Guid>();

        // FrameBox is the framing box of the new geometry, computed on the
        // UI thread from the per-object bounding boxes.
        public Dictionary<string, string> LayerIds;
        public double[] FrameBox;
    }

    // Resolves a user-chosen DWG/DXF file to an import.
    //
    // The model never picks the file: the open-file dialog issues a
    // short-lived, single-use token standing for exactly one user-selected
    // file. Everything reachable from a tool call is by an opaque id, so the
    // tools cannot read, overwrite or delete an arbitrary file.
    public sealed class CadImportRegistry
    {
        public static readonly TimeSpan TokenTtl = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ImportTtl = TimeSpan.FromHours(6);
        const int MaxImports = 8;
        const int MaxTokens = 8;

        readonly object _lock = new object();
        readonly Dictionary<string, Ticket> _tokens = new Dictionary<string, Ticket>(StringComparer.Ordinal);
        readonly Dictionary<string, CadImportEntry> _imports = new Dictionary<string, CadImportEntry>(StringComparer.Ordinal);
        readonly Func<DateTime> _now;

        public CadImportRegistry() : this(() => DateTime.UtcNow) { }
        public CadImportRegistry(Func<DateTime> now) { _now = now ?? (() => DateTime.UtcNow); }

        // Called with a path the open-file dialog returned. The token stands
        // for exactly this file.
        public string IssueToken(string path, uint docSerial)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("path");
            lock (_lock)
            {
                // Pruning before the insert keeps at most MaxTokens tokens live; the oldest is
                // evicted first.
                Prune();
                // The token is a prefix plus 32 hex digits from a new GUID, and names no part of
                // the path.
                var token = "cadf_" + Guid.NewGuid().ToString("N");
                _tokens[token] = new Ticket { Path = path, DocSerial = docSerial, CreatedUtc = _now() };
                return token;
            }
        }

        // Redeems a token into the concrete path it was issued for. The token
        // is bound to the document it was issued for, and consumed regardless
        // of the owner check.
        public bool TryRedeemToken(string token, uint docSerial, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(token)) return false;
            lock (_lock)
            {
                Prune();
                Ticket ticket;
                if (!_tokens.TryGetValue(token, out ticket)) return false;

                // Single use on every path: the model never gets to retry a
                // path by handing us the same token again.
                _tokens.Remove(token);

                // Expiry is checked after removal, so a stale token is spent too.
                if (_now() - ticket.CreatedUtc > TokenTtl) return false;
                if (ticket.DocSerial != docSerial) return false;

                path = ticket.Path;
                return true;
            }
        }

        public CadImportEntry Register(uint docSerial, string fileLabel, string ext, int readMs, IEnumerable<Guid> objectIds, string parentLayer)
        {
            lock (_lock)
            {
                Prune();
                var entry = new CadImportEntry
                {
                    ImportId = "cad_" + Guid.NewGuid().ToString("N").Substring(0, 16),
                    DocSerial = docSerial,
                    FileLabel = fileLabel,
                    Ext = ext,
                    ReadMs = readMs,
                    ParentLayer = parentLayer,
                    CreatedUtc = _now()
                };
                if (objectIds != null)
                    foreach (var id in objectIds) entry.ObjectIds.Add(id);
                // The Prune above runs before this insert, so up to MaxImports + 1 entries can be
                // live until the next call prunes.
                _imports[entry.ImportId] = entry;
                return entry;
            }
        }

        public bool TryGet(string importId, uint docSerial, out CadImportEntry entry)
        {
            entry = null;
            if (string.IsNullOrEmpty(importId)) return false;
            lock (_lock)
            {
                Prune();
                CadImportEntry e;
                if (!_imports.TryGetValue(importId, out e)) return false;
                // An id from another document looks the same as an unknown id.
                if (e.DocSerial != docSerial) return false;
                entry = e;
                return true;
            }
        }

        void Prune()
        {
            var now = _now();
            var stale = new List<string>();
            foreach (var kv in _tokens)
                if (now - kv.Value.CreatedUtc > TokenTtl) stale.Add(kv.Key);
            foreach (var k in stale) _tokens.Remove(k);

            stale.Clear();
            foreach (var kv in _imports)
                if (now - kv.Value.CreatedUtc > ImportTtl) stale.Add(kv.Key);
            foreach (var k in stale) _imports.Remove(k);

            // Count caps come after the TTL sweep, so only live entries compete for space.
            TrimOldest(_tokens, MaxTokens, t => t.CreatedUtc);
            TrimOldest(_imports, MaxImports, t => t.CreatedUtc);
        }

        static void TrimOldest<T>(Dictionary<string, T> map, int max, Func<T, DateTime> at)
        {
            while (map.Count > max)
            {
                string oldest = null;
                // The earliest timestamp is evicted; among exact ties the
                // ordinally smallest key, so the choice is deterministic.
                var oldestAt = DateTime.MaxValue;
                foreach (var kv in map)
                {
                    var t = at(kv.Value);
                    // Keys are compared only to break ties in time, so with 9 entries the one
                    // stamped earliest is removed.
                    if (t > oldestAt) continue;
                    if (t == oldestAt && oldest != null && string.CompareOrdinal(kv.Key, oldest) >= 0) continue;
                    oldestAt = t;
                    oldest = kv.Key;
                }
                // Cannot happen while the map is non-empty; this guards against an endless loop.
                if (oldest == null) break;
                map.Remove(oldest);
            }
        }

        sealed class Ticket
        {
            public string Path;
            public uint DocSerial;
            public DateTime CreatedUtc;
        }
    }
}
