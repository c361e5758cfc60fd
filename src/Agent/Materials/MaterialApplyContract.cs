/*
 * Turns the JSON arguments of a material-apply call into a validated MaterialApplyRequest, derives
 * the SHA-256 digests that identify it, and builds the JSON result the handler returns, with a few
 * byte-level helpers for BGRA32 texture buffers. Parse wraps ParseCore, which reads fields through
 * Str, PosLong and Num and hands parametric input to TryParseParametric. ParseCore stops at the
 * first bad field with a message instead of throwing. After validation ParseCore sets
 * ManifestDigest first, then RequestDigest (which embeds it), then the automatic idempotency key,
 * so that order must be kept. OperationIdFor and BuildResult read RequestDigest, so they expect a
 * request that Parse has completed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// apply_plugin_material v1.0 — the pure half of the contract. No Rhino references: request
    /// parsing, digests, result shape and pixel math only.
    /// </summary>
    public static class MaterialApplyContract
    {
        // ------------------------------------------------------------------ error codes
        public const string StaleTarget = "STALE_TARGET";
        /// <summary>
        /// These codes are the values written to a result's error_code. In this class ParseCore
        /// sets BudgetExceeded and HostUnsupported as a PendingRejection, and BuildResult forces
        /// RollbackFailed; no method here references the others.
        /// </summary>
        public const string SharedInstanceScope = "SHARED_INSTANCE_SCOPE";
        public const string RollbackFailed = "ROLLBACK_FAILED";
        public const string IdempotencyConflict = "IDEMPOTENCY_CONFLICT";
        public const string TargetNotFound = "TARGET_NOT_FOUND";
        public const string HostUnsupported = "HOST_UNSUPPORTED";
        public const string VariantUnavailable = "VARIANT_UNAVAILABLE";
        public const string DigestMismatch = "DIGEST_MISMATCH";
        public const string BudgetExceeded = "BUDGET_EXCEEDED";
        public const string ScopeDigestMismatch = "SCOPE_DIGEST_MISMATCH";
        public const string TicketExpired = "TICKET_EXPIRED";
        public const string TargetAlreadyAssigned = "TARGET_ALREADY_ASSIGNED";
        public const string LocalBadArgs = "material_bad_args";
        /// <summary>
        /// ParseCore enforces these caps: MaxFiles on the files array, MaxTargets on the object id
        /// list (checked before deduplication), and MaxSharedImpact on shared_impact.
        /// </summary>
        public const int MaxFiles = 16;
        public const int MaxTargets = 500;
        public const int MaxSharedImpact = 5000;
        // decoded-pixel safety cap
        public const long MaxPixelsPerImage = 4096L * 1024L;
        /// <summary>
        /// Suffix for the "files[i].url: " message whenever IsAllowedFileUrl refuses a URL.
        /// </summary>
        private const string BadUrlHint = "must be https";
        /// <summary>
        /// DefaultScaleMm (1 m) is the size planar and box mapping get when no real_world_scale_mm
        /// is given; MaxScaleMm is the inclusive upper bound that ValidScaleMm allows for each
        /// axis.
        /// </summary>
        public const double DefaultScaleMm = 1000.0;
        public const double MaxScaleMm = 1000000.0;

        /// <summary>Profile → staged-download limit in bytes.</summary>
        public static readonly IReadOnlyDictionary<string, long> ProfileDownloadLimit = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            { "compact512", 3000000L },
            { "standard1k", 10000000L },
            { "detail2k", 30000000L }
        };

        /// <summary>Profile → max edge for 1:1-mapped maps (longer edge is downscaled; aspect preserved).</summary>
        public static readonly IReadOnlyDictionary<string, int> ProfileMaxEdge = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "compact512", 512 },
            { "standard1k", 1024 },
            { "detail2k", 2048 }
        };

        /// <summary>Decoded-memory limit per profile (bytes).</summary>
        public static readonly IReadOnlyDictionary<string, long> ProfileDecodedLimit = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            { "compact512", 32000000L },      // ~8 MP at RGBA32
            { "standard1k", 128000000L },     // ~32 MP
            { "detail2k", 512000000L }        // ~128 MP
        };

        /// <summary>
        /// Canonical channel roles. NormalizeRole maps aliases such as "albedo" or "ao" onto these
        /// names before ParseCore checks membership, so each file's role must end up as exactly one
        /// of them.
        /// </summary>
        public static readonly string[] Roles = { "base_color", "normal", "roughness", "metallic", "ambient_occlusion", "height", "displacement", "opacity", "emissive", "packed" };
        /// <summary>
        /// "material" is the default and needs a non-empty files array; "parametric" needs the
        /// parametric object and forbids files.
        /// </summary>
        public static readonly string[] Representations = { "material", "parametric" };
        /// <summary>
        /// The only value accepted for parametric.model.
        /// </summary>
        public static readonly string[] ParametricModels = { "pbr" };

        /// <summary>
        /// Catalog id shape: "material_", one or more underscore-separated lowercase words, then an
        /// underscore and at least four digits. "material_oak_floor_0080" matches; "material_oak"
        /// (no digit suffix) and "Material_oak_0080" (uppercase) do not.
        /// </summary>
        private static readonly Regex MaterialIdRx = new Regex(@"^material_[a-z0-9]+(_[a-z0-9]+)*_[0-9]{4,}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Three dot-separated digit runs only: "1.2.0" passes, while "1.2" and "1.2.0-beta" fail.
        /// </summary>
        private static readonly Regex SemverRx = new Regex(@"^[0-9]+\.[0-9]+\.[0-9]+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase hex only. File sha256 values are lowercased before the check, but scope_digest
        /// is not, so an uppercase scope_digest is rejected.
        /// </summary>
        private static readonly Regex Sha256Rx = new Regex(@"^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Caller-supplied idempotency key: 16 to 128 letters, digits, underscores or hyphens.
        /// </summary>
        private static readonly Regex IdemKeyRx = new Regex(@"^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Return value of Parse and ParseCore. On every return path exactly one of Request and
        /// BadArgs is non-null.
        /// </summary>
        public sealed class ParseOutcome
        {
            public MaterialApplyRequest Request;
            public string BadArgs;
        }

        // ------------------------------------------------------------------ pure rules

        /// <summary>https with a host only, no userinfo.</summary>
        public static bool IsAllowedFileUrl(string url, out Uri uri)
        {
            // uri stays null on every rejecting path, so callers may only use it when the method
            // returns true.
            uri = null;
            // Blank input and strings over 4096 characters are refused before any URI parsing.
            if (string.IsNullOrWhiteSpace(url) || url.Length > 4096) return false;
            // The trimmed text must parse as an absolute URI, so relative paths fail here.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri u)) return false;
            // A user-info part such as "user:pass@host" rejects the URL even over https.
            if (!string.IsNullOrEmpty(u.UserInfo)) return false;
            if (u.Scheme == Uri.UriSchemeHttps)
            {
                // A URI with no host is refused even when its scheme is right.
                if (string.IsNullOrEmpty(u.Host)) return false;
                uri = u;
                return true;
            }
            return false; // http, file, ftp, data, … all rejected
        }

        /// <summary>
        /// ParseCore uses this to default a file's missing or unrecognised color_space: "srgb" for
        /// these two roles, "data" for every other role.
        /// </summary>
        public static bool IsSrgbRole(string role) => role == "base_color" || role == "emissive";

        /// <summary>
        /// Null-safe. The regex needs exactly 64 lowercase hex chars, so any caller that wants
        /// uppercase input to pass must normalise its case first.
        /// </summary>
        public static bool IsSha256(string s) => s != null && Sha256Rx.IsMatch(s);

        /// <summary>
        /// Null-safe wrapper over MaterialIdRx.
        /// </summary>
        public static bool IsMaterialId(string s) => s != null && MaterialIdRx.IsMatch(s);

        public static bool IsSemver(string s) => s != null && SemverRx.IsMatch(s);

        // ------------------------------------------------------------------ parse / validate

        /// <summary>
        /// Parse + validate the tool args. Never throws for bad client input — bad args produce a
        /// rejected result at the handler. Assigns the sanitized display name, the default key and
        /// the request digest.
        /// </summary>
        public static ParseOutcome Parse(JObject a)
        {
            var o = new ParseOutcome();
            // A null argument object is reported as bad args instead of throwing.
            if (a == null) { o.BadArgs = "arguments are required"; return o; }
            // Str throws WrongTypeException when a field that should be a string has another JSON
            // type. Catching it here turns a numeric url, for example, into "files[0].url:
            // expected string, got integer".
            try { return ParseCore(a); }
            catch (WrongTypeException ex) { o.BadArgs = ex.Message; return o; }
        }

        /// <summary>
        /// Fields are validated in a fixed order, and each check returns through Bad at the first
        /// problem. A request with several errors therefore reports only the earliest one.
        /// </summary>
        private static ParseOutcome ParseCore(JObject a)
        {
            var o = new ParseOutcome();
            // Both coordinate forms start from the separate fields; the combined "material" string
            // below only fills in what they leave null.
            var r = new MaterialApplyRequest
            {
                MaterialId = Str(a, "material_id"),
                MaterialVersion = Str(a, "material_version")
            };

            // material id/version (`material: "<id>@<version>"` is the fully-qualified catalog coordinates;
            // it cross-checks against material_id/material_version when both are given — mismatch → bad args)
            var materialCoord = Str(a, "material");
            if (materialCoord != null)
            {
                var at = materialCoord.LastIndexOf('@');
                if (at <= 0 || at == materialCoord.Length - 1)
                    return Bad(o, "material: expected \"<material_id>@<version>\"");
                var coordId = materialCoord.Substring(0, at);
                var coordVer = materialCoord.Substring(at + 1);
                // Missing halves are filled from the coordinate first, so the equality test below
                // fails only when an explicit material_id or material_version disagrees with it.
                if (r.MaterialId == null) r.MaterialId = coordId;
                if (r.MaterialVersion == null) r.MaterialVersion = coordVer;
                if (r.MaterialId != coordId || r.MaterialVersion != coordVer)
                    return Bad(o, "material: does not match material_id/material_version");
            }

            // A null id gets the "missing" message; any other id that does not match gets the
            // format message.
            if (!IsMaterialId(r.MaterialId)) return Bad(o, r.MaterialId == null
                ? "material: missing (give material \"<id>@<version>\" or material_id)"
                : "material_id: not a catalog id (material_<words>_<digits>)");
            if (!IsSemver(r.MaterialVersion)) return Bad(o, "material_version: expected semver x.y.z");

            // Profile defaults to compact512. It must be a key of ProfileDownloadLimit, because
            // the budget step near the end indexes that dictionary directly and would throw on an
            // unknown key.
            r.Profile = Str(a, "resolution_profile") ?? "compact512";
            if (!ProfileDownloadLimit.ContainsKey(r.Profile))
                return Bad(o, "resolution_profile: expected compact512, standard1k or detail2k");

            // Defaults to "material" when absent or null.
            r.Representation = Str(a, "representation") ?? "material";
            if (Array.IndexOf(Representations, r.Representation) < 0)
                return Bad(o, "representation: expected material or parametric");

            // Runs after the id check, so a derived name always comes from a valid catalog id.
            r.DisplayName = SanitizeDisplayName(Str(a, "display_name"), r.MaterialId);

            // Optional. When absent it stays null until the end of ParseCore, where a key is
            // derived from the request digest.
            r.IdempotencyKey = Str(a, "idempotency_key");
            if (r.IdempotencyKey != null && !IdemKeyRx.IsMatch(r.IdempotencyKey))
                return Bad(o, "idempotency_key: expected 16-128 chars of [A-Za-z0-9_-]");
            // Recorded before the automatic key replaces the null, so later code can still tell a
            // caller's key from a derived one.
            r.IdempotencyKeyProvided = r.IdempotencyKey != null;

            r.TicketId = Str(a, "ticket_id");
            if (r.TicketId != null && (r.TicketId.Length > 160 || r.TicketId.Any(char.IsControl)))
                return Bad(o, "ticket_id: too long or contains control characters");
            var expRaw = Str(a, "ticket_expires_at");
            if (expRaw != null)
            {
                // Strings already normalised to ISO-8601 UTC by Str(); genuinely broken ones rejected.
                if (!DateTimeOffset.TryParse(expRaw, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var exp))
                    return Bad(o, "ticket_expires_at: expected an ISO-8601 timestamp");
                r.TicketExpiresAt = exp;
            }

            // Absent and JSON null both leave ExpectedRevision null. Only JSON integer tokens are
            // accepted, so 3.0 and "3" are rejected, and so are negative numbers.
            var er = a["expected_revision"];
            if (er != null && er.Type != JTokenType.Null)
            {
                if (er.Type != JTokenType.Integer || (long)er < 0)
                    return Bad(o, "expected_revision: expected a non-negative integer");
                r.ExpectedRevision = (long)er;
            }

            // Convention the scene normals are authored in. Checked before the representation branches;
            // a parametric material carries no textures, so an unknown convention is not rejected there.
            var topNc = NormalizeNormalConvention(Str(a, "normal_convention"));
            // Stored before the check below. A parametric request can therefore keep "?" here, and
            // that value enters the request digest.
            r.TopNormalConvention = topNc;
            if (r.Representation != "parametric" && topNc == "?")
                return Bad(o, "normal_convention: expected opengl, directx or none");

            // Property lookups see a key even when its value is JSON null, so "parametric": null
            // counts as present. With representation=material it is rejected; with parametric it
            // passes the presence check and TryParseParametric then reports it as missing.
            var parametricTok = a.Property("parametric");
            var filesTok = a.Property("files");
            if (r.Representation == "parametric")
            {
                if (parametricTok == null) return Bad(o, "parametric: missing (required when representation=parametric)");
                // For parametric, files may be absent, null or an empty array; a non-empty array
                // or any other type is refused.
                if (filesTok != null && filesTok.Value.Type != JTokenType.Null
                    && !(filesTok.Value is JArray pf && pf.Count == 0))
                    return Bad(o, "files: not allowed when representation=parametric (no textures to declare)");
                // Any field error from TryParseParametric becomes the bad-args message unchanged.
                var perr = TryParseParametric(a, r);
                if (perr != null) return Bad(o, perr);
            }
            else
            {
                if (parametricTok != null) return Bad(o, "parametric: not allowed when representation=material (use representation=parametric with no files instead)");
                // The message separates three cases: files missing or null, an empty array, and a
                // non-array type such as "files: expected array, got object".
                if (!(a["files"] is JArray files) || files.Count == 0)
                    return Bad(o, "files: " + (a["files"] == null || a["files"].Type == JTokenType.Null
                        ? "missing (the brain attaches the resolve ticket files)"
                        : a["files"] is JArray ? "empty" : "expected array, got " + a["files"].Type.ToString().ToLowerInvariant()));
                if (files.Count > MaxFiles) return Bad(o, "files: at most " + MaxFiles + " entries allowed, got " + files.Count);
                // The set holds normalised role names, so "albedo" in one entry and "base_color"
                // in another count as a duplicate.
                var seenRoles = new HashSet<string>(StringComparer.Ordinal);

                for (int fi = 0; fi < files.Count; fi++)
                {
                    var ft = files[fi];
                    // Prefix for every message about this entry, e.g. "files[2].sha256: expected
                    // 64 hex chars".
                    var path = "files[" + fi + "]";
                    if (!(ft is JObject f)) return Bad(o, path + ": expected object");
                    var spec = new MaterialFileSpec
                    {
                        Role = NormalizeRole(Str(f, "role")),
                        // https only — anything else is rejected, never silently allowlisted.
                        Url = Str(f, "url"),
                        Sha256 = Str(f, "sha256")?.Trim().ToLowerInvariant(),
                        // A missing / unknown colour space falls back to the ROLE default below
                        // (srgb for base_color/emissive, data otherwise).
                        ColorSpace = NormalizeColorSpace(Str(f, "color_space")),
                        // Per-file convention override; absent → the top-level convention.
                        // An unknown name is rejected, not ignored.
                        NormalConvention = NormalizeNormalConvention(Str(f, "normal_convention")) ?? topNc
                    };
                    // Three role checks in turn: the role is missing, it is not in Roles after
                    // alias mapping, or an earlier entry already used it. An unknown alias
                    // survives NormalizeRole lowercased and fails the second check.
                    if (spec.Role == null) return Bad(o, path + ".role: missing");
                    if (Array.IndexOf(Roles, spec.Role) < 0) return Bad(o, path + ".role: unknown channel role");
                    if (!seenRoles.Add(spec.Role)) return Bad(o, path + ".role: duplicate role " + spec.Role);
                    if (spec.Url == null) return Bad(o, path + ".url: missing");
                    // transport + host validation happens up front (https only, anything else a loud reject)
                    if (!IsAllowedFileUrl(spec.Url, out _))
                        return Bad(o, path + ".url: " + BadUrlHint);
                    // Checked after trimming and lowercasing, so uppercase or padded hashes are
                    // accepted and stored in lowercase.
                    if (!IsSha256(spec.Sha256)) return Bad(o, path + ".sha256: expected 64 hex chars");
                    // byte_size wins over bytes whenever its key exists. An explicit JSON null
                    // byte_size is a non-null token, so it does not fall back to bytes and is
                    // rejected. PosLong accepts an integer, a whole float or a digit-only string,
                    // so 2048, 2048.0 and "2048" all give 2048.
                    var fileBytes = PosLong(f["byte_size"] ?? f["bytes"]);
                    if (fileBytes == null || fileBytes <= 0) return Bad(o, path + ".byte_size: expected a positive integer");
                    spec.Bytes = fileBytes.Value;
                    // optional per-file dimensions
                    foreach (var hint in new[] { ("width", "width_px", (Action<int>)(x => spec.Width = x)), ("height", "height_px", (Action<int>)(x => spec.Height = x)) })
                    {
                        // Each tuple pairs the short key name and the _px key name with a setter
                        // for the matching spec field.
                        var id = hint.Item1; var idpx = hint.Item2; var action = hint.Item3;
                        // The _px key is preferred. An explicit null _px value leaves the
                        // dimension unset without looking at the short key.
                        var d = f[idpx] ?? f[id];
                        if (d != null && d.Type != JTokenType.Null)
                        {
                            var dim = PosLong(d);
                            // Dimensions must be 1..65535, so the cast to int cannot overflow.
                            if (dim == null || dim <= 0 || dim > 65535) return Bad(o, path + "." + idpx + ": expected a positive integer");
                            action((int)dim.Value);
                        }
                    }
                    // Applied after the role is validated. An unrecognised color_space string also
                    // ends up here, because NormalizeColorSpace returns null for it; an unknown
                    // normal convention is rejected instead.
                    if (spec.ColorSpace == null) spec.ColorSpace = IsSrgbRole(spec.Role) ? "srgb" : "data";
                    // Only a per-file unknown convention can reach this, because an unknown
                    // top-level one was already rejected for material requests. A file with no
                    // convention of its own inherits topNc, which may be null.
                    if (spec.NormalConvention == "?")
                        return Bad(o, path + ".normal_convention: expected opengl, directx or none");

                    // Only fully validated specs are added, in request order; the digests sort
                    // them by role later.
                    r.Files.Add(spec);
                }
            }

            // targets. `target_layer` / nested `targets.layer`: a tolerated alias of the Rhino layer
            // path. `include_sublayers` may sit at either level (nested wins when it is a boolean).
            var targetLayer = Str(a, "target_layer") ?? Str(a, "layer");
            // The raw targets value may be the id array itself or an object holding object_ids,
            // layer and include_sublayers.
            var targetsTok = a["targets"];
            // A non-object / non-array `targets` is never a valid form — reject rather than let the
            // nested object_ids cast throw an unstructured InvalidCastException.
            if (targetsTok != null && targetsTok.Type != JTokenType.Null
                && !(targetsTok is JObject) && !(targetsTok is JArray))
                return Bad(o, "targets: expected object {object_ids, layer}, got " + targetsTok.Type.ToString().ToLowerInvariant());
            // The type check covers whichever include_sublayers is found first, top-level before
            // nested. A non-boolean value reports its JSON path, e.g. "targets.include_sublayers:
            // expected boolean".
            var includeSublayersTok = a["include_sublayers"] ?? (targetsTok as JObject)?["include_sublayers"];
            if (includeSublayersTok != null && includeSublayersTok.Type != JTokenType.Null
                && includeSublayersTok.Type != JTokenType.Boolean) return Bad(o, PathOf(includeSublayersTok) + ": expected boolean");
            // Takes the top-level boolean first; a nested boolean overrides it below.
            bool? includeSublayers = a["include_sublayers"]?.Type == JTokenType.Boolean
                ? (bool?)a.Value<bool>("include_sublayers") : null;
            if (targetsTok is JObject to)
            {
                // A nested layer must be a string. If target_layer or layer is also given, the two
                // must be identical before trimming.
                if (to["layer"] != null && to["layer"].Type != JTokenType.Null)
                {
                    if (to["layer"].Type != JTokenType.String)
                        return Bad(o, "targets.layer: expected string, got " + to["layer"].Type.ToString().ToLowerInvariant());
                    if (targetLayer != null && targetLayer != Str(to, "layer")) return Bad(o, "targets.layer: conflicts with target_layer");
                    targetLayer = Str(to, "layer");
                }
                if (to["include_sublayers"]?.Type == JTokenType.Boolean)
                    includeSublayers = to.Value<bool>("include_sublayers");
                // From here on, targetsTok holds the id array for both forms, so the array
                // handling below serves both.
                targetsTok = to["object_ids"];
                if (targetsTok != null && targetsTok.Type != JTokenType.Null
                    && !(targetsTok is JArray))
                    return Bad(o, "targets.object_ids: expected array, got "
                        + targetsTok.Type.ToString().ToLowerInvariant());
            }
            // Whitespace is trimmed before the 1..256 length check. include_sublayers only takes
            // effect together with a layer and defaults to false.
            if (targetLayer != null)
            {
                targetLayer = targetLayer.Trim();
                if (targetLayer.Length == 0 || targetLayer.Length > 256)
                    return Bad(o, "targets.layer: empty or longer than 256 chars");
                r.TargetLayer = targetLayer;
                r.IncludeSublayers = includeSublayers == true;
            }

            // An empty id array counts as no ids, so a request needs either a non-empty list or a
            // layer.
            var target = targetsTok as JArray;
            var hasTarget = target != null && target.Count > 0;
            if (targetLayer == null && !hasTarget)
                return Bad(o, "targets: give object_ids and/or layer (the current selection is never used)");
            if (hasTarget)
            {
                var arr = (JArray)targetsTok;
                // The count is checked before deduplication, so 501 entries are refused even if
                // many of them repeat.
                if (arr.Count > MaxTargets) return Bad(o, "targets.object_ids: at most " + MaxTargets + " entries allowed");
                for (int ti = 0; ti < arr.Count; ti++)
                {
                    var tt = arr[ti];
                    // JSON path of the entry, used in messages such as "targets[1]" or
                    // "targets.object_ids[1]".
                    var path = PathOf(tt);
                    var t = new MaterialTargetSpec();
                    // A bare string is an object id assigned at object level with no instance
                    // path.
                    if (tt.Type == JTokenType.String)
                    {
                        t.ObjectId = (string)tt;
                        t.AssignmentLevel = "object";
                    }
                    else if (tt is JObject targetObj)
                    {
                        // In the object form, assignment_level defaults to object, and a
                        // non-string object_id throws WrongTypeException through Str.
                        t.ObjectId = Str(targetObj, "object_id");
                        t.AssignmentLevel = Str(targetObj, "assignment_level") ?? "object";
                        if (targetObj["instance_path"] is JArray ip)
                        {
                            if (ip.Count > 64) return Bad(o, path + ".instance_path: deeper than 64");
                            // Non-string path entries are stored as null so that the next check
                            // rejects them along with empty strings.
                            foreach (var s in ip) t.InstancePath.Add(s.Type == JTokenType.String ? (string)s : null);
                            if (t.InstancePath.Any(string.IsNullOrEmpty)) return Bad(o, path + ".instance_path: entries must be strings");
                        }
                    }
                    else return Bad(o, path + ": expected object id string, got " + tt.Type.ToString().ToLowerInvariant());
                    // Guid.TryParse also accepts braced or unhyphenated forms. The next line
                    // rewrites the id in lowercase hyphenated form, so equal ids compare equal in
                    // deduplication and in the digests.
                    if (!Guid.TryParse(t.ObjectId ?? "", out var gid)) return Bad(o, path + ": not a Rhino object id (GUID)");
                    t.ObjectId = gid.ToString("D"); // canonical lowercase
                    // face and slot pass parsing, but the budget step later marks such requests
                    // with PendingRejection HostUnsupported.
                    if (t.AssignmentLevel != "object" && t.AssignmentLevel != "face" && t.AssignmentLevel != "slot")
                        return Bad(o, path + ".assignment_level: expected object, face or slot");
                    r.Targets.Add(t);
                }
                // dedupe by (object,level,path) — the instance path is compared case-insensitively.
                r.Targets = r.Targets
                    .GroupBy(x => x.ObjectId + "|" + x.AssignmentLevel + "|" + string.Join("/", x.InstancePath.Select(p => p.ToLowerInvariant())))
                    .Select(g => g.First()).ToList();
            }

            // mapping — nested (`mapping: { mode, rotation_deg, grain_axis }`) wins over the flat
            // mirrors (`mapping_mode`, `orientation.rotation_deg`, `orientation.grain_axis`).
            var mappingTok = a["mapping"] as JObject;
            // Pick prefers the nested mapping key over the flat one; here it is used only for the
            // scale.
            JToken Pick(string nested, string flat) => mappingTok?[nested] ?? a[flat];
            // A mapping value that is present, not null and not an object is rejected rather than
            // ignored.
            if (a["mapping"] != null && a["mapping"].Type != JTokenType.Null && mappingTok == null)
                return Bad(o, "mapping: expected object, got " + a["mapping"].Type.ToString().ToLowerInvariant());
            // Mode precedence is mapping.mode, then mapping_mode, then existing_uv; keep_uv is an
            // alias for existing_uv.
            var mapMode = (mappingTok != null ? Str(mappingTok, "mode") : null) ?? Str(a, "mapping_mode") ?? "existing_uv";
            if (mapMode == "keep_uv") mapMode = "existing_uv";
            if (mapMode != "existing_uv" && mapMode != "planar" && mapMode != "box" && mapMode != "surface")
                return Bad(o, ((mappingTok != null && mappingTok["mode"] != null ? "mapping.mode" : "mapping_mode") + ": expected existing_uv, planar, box or surface"));
            r.MappingMode = mapMode;

            // The scale accepts three shapes: an object with x/w/width and y/h/height, a
            // two-element array, or a single number used for both axes, so 500 means 500 × 500 mm.
            var scaleTok = Pick("real_world_scale_mm", "real_world_scale_mm");
            if (scaleTok != null && scaleTok.Type != JTokenType.Null)
            {
                double? sx, sy;
                if (scaleTok is JObject so) { sx = Num(so["x"] ?? so["w"] ?? so["width"]); sy = Num(so["y"] ?? so["h"] ?? so["height"]); }
                else if (scaleTok is JArray sa) { if (sa.Count != 2) return Bad(o, PathOf(scaleTok) + ": expected [x,y] with 2 numbers"); sx = Num(sa[0]); sy = Num(sa[1]); }
                else if (scaleTok.Type == JTokenType.Integer || scaleTok.Type == JTokenType.Float) { sx = sy = Num(scaleTok); }
                else return Bad(o, PathOf(scaleTok) + ": expected object {x,y} in millimetres, got " + scaleTok.Type.ToString().ToLowerInvariant());
                // Num returns null for a missing or non-numeric axis, and ValidScaleMm rejects
                // that, as it does zero, negatives and values above 1,000,000 mm.
                if (!ValidScaleMm(sx) || !ValidScaleMm(sy))
                    return Bad(o, PathOf(scaleTok) + ": expected {x,y} finite millimetres, 0 < value <= 1000000");
                // Set only when a scale was given; planar and box fill in the default right after.
                r.ScaleXmm = sx; r.ScaleYmm = sy;
            }
            // planar/box NEED a size. Default it EXPLICITLY to DefaultScaleMm (1 m) x DefaultScaleMm —
            // the fallback for callers that omit real_world_scale_mm. existing_uv/surface keep their own scale.
            if ((mapMode == "planar" || mapMode == "box") && r.ScaleXmm == null)
            { r.ScaleXmm = r.ScaleYmm = DefaultScaleMm; r.ScaleDefaulted = true; }

            var orientTok = a["orientation"];
            var rot = 0.0; var grain = "none";
            // An orientation object supplies rotation_deg and grain_axis, while a bare number is
            // read as the rotation. A non-numeric value becomes NaN, so the range check below
            // rejects it.
            if (orientTok is JObject oo) { rot = Num(oo["rotation_deg"]) ?? double.NaN; grain = Str(oo, "grain_axis") ?? "none"; }
            else if (orientTok != null && orientTok.Type != JTokenType.Null) { rot = Num(orientTok) ?? double.NaN; }
            // Nested mapping values override anything read from orientation, but only when present
            // and not null.
            if (mappingTok != null)
            {
                if (mappingTok["rotation_deg"] != null && mappingTok["rotation_deg"].Type != JTokenType.Null)
                    rot = Num(mappingTok["rotation_deg"]) ?? double.NaN;
                if (mappingTok["grain_axis"] != null && mappingTok["grain_axis"].Type != JTokenType.Null)
                    grain = Str(mappingTok, "grain_axis") ?? "?";
            }
            // Rotation must be in [0, 360): 359.5 passes, 360 and -1 fail.
            if (double.IsNaN(rot) || rot < 0 || rot >= 360) return Bad(o, "orientation.rotation_deg: expected a number 0 <= deg < 360");
            // along_u and along_v are aliases for u and v.
            if (grain == "along_u") grain = "u";
            else if (grain == "along_v") grain = "v";
            if (grain != "none" && grain != "u" && grain != "v") return Bad(o, "orientation.grain_axis: expected none, u or v");
            r.RotationDeg = rot; r.GrainAxis = grain;

            // "replace" is an alias for the default replace_target_assignment.
            var polStr = Str(a, "replace_policy") ?? "replace_target_assignment";
            if (polStr == "replace") polStr = "replace_target_assignment";
            if (polStr != "replace_target_assignment" && polStr != "fail_if_assigned" && polStr != "skip_if_assigned")
                return Bad(o, "replace_policy: expected replace_target_assignment, skip_if_assigned or fail_if_assigned");
            r.ReplacePolicy = polStr;

            // Defaults to opaque. This value also decides whether an opacity file counts as a
            // bound role in IsBoundRole.
            var alpha = Str(a, "alpha_mode") ?? "opaque";
            if (alpha != "opaque" && alpha != "mask" && alpha != "blend") return Bad(o, "alpha_mode: expected opaque, mask or blend");
            r.AlphaMode = alpha;

            // Defaults to instance_only.
            r.Scope = Str(a, "scope") ?? "instance_only";
            if (r.Scope != "instance_only" && r.Scope != "explicit_shared_impact") return Bad(o, "scope: expected instance_only or explicit_shared_impact");
            // shared_impact is recognised only as an array. It is refused under instance_only, and
            // explicit_shared_impact requires 1 to 5000 ids.
            if (a["shared_impact"] is JArray si)
            {
                if (r.Scope != "explicit_shared_impact") return Bad(o, "shared_impact: only allowed with scope=explicit_shared_impact");
                if (si.Count == 0 || si.Count > MaxSharedImpact) return Bad(o, "shared_impact: expected 1-" + MaxSharedImpact + " object ids");
                foreach (var s in si)
                {
                    // Each id must be a GUID string and is stored in canonical lowercase form;
                    // duplicates are kept.
                    if (s.Type != JTokenType.String || !Guid.TryParse((string)s, out var gid)) return Bad(o, PathOf(s) + ": not a Rhino object id (GUID)");
                    r.SharedImpact.Add(gid.ToString("D"));
                }
            }
            else if (r.Scope == "explicit_shared_impact") return Bad(o, "shared_impact: required when scope=explicit_shared_impact");

            r.ScopeDigest = Str(a, "scope_digest");
            // Not lowercased first, so the value must already be 64 lowercase hex characters.
            if (r.ScopeDigest != null && !IsSha256(r.ScopeDigest)) return Bad(o, "scope_digest: expected 64 lowercase hex chars");

            // Manifest digest: an explicit resolved_manifest_digest wins; otherwise a stable digest over
            // the declared (role, sha256, bytes) shape.
            var manRaw = Str(a, "resolved_manifest_digest") ?? null;
            // The explicit digest is trimmed, lowercased and stripped of a "sha256:" prefix, so
            // "SHA256:AB…" becomes "ab…". If what remains is not 64 hex chars, it is dropped and
            // the digest is computed instead.
            var man = manRaw?.Trim().ToLowerInvariant();
            if (man != null && man.StartsWith("sha256:", StringComparison.Ordinal)) man = man.Substring(7);
            if (man != null && !IsSha256(man)) man = null;
            // Must come before ComputeRequestDigest, which embeds ManifestDigest.
            r.ManifestDigest = man ?? ComputeManifestDigest(r);

            // Declared budget: the summed bytes of the declared files (none for parametric).
            {
                // Sums the declared bytes, which is zero for parametric. Two 2,000,000-byte files
                // total 4,000,000, above compact512's 3,000,000, so the request is still returned
                // but with PendingRejection BUDGET_EXCEEDED. Only one pending code is set, and the
                // budget is checked before face or slot targets.
                long total = r.Files.Sum(f => f.Bytes);
                r.DeclaredBytes = total;
                if (total > ProfileDownloadLimit[r.Profile]) r.PendingRejection = BudgetExceeded;
                else if (r.Targets.Any(t => t.AssignmentLevel != "object")) r.PendingRejection = HostUnsupported;
            }

            // Computed after every normalisation, so equivalent spellings of the same request give
            // the same digest.
            r.RequestDigest = ComputeRequestDigest(r);
            // The derived key is "auto_" plus the first 32 hex chars of the request digest.
            // Identical requests without a key therefore share both the key and the operation id.
            if (!r.IdempotencyKeyProvided)
                // Digest-based: repeated identical calls share the SAME operation_id unless an
                // explicit idempotency_key releases them.
                r.IdempotencyKey = "auto_" + r.RequestDigest.Substring(0, 32);

            o.Request = r;
            return o;
        }

        /// <summary>
        /// Clearing Request keeps ParseOutcome's rule that exactly one of its two fields is set.
        /// </summary>
        private static ParseOutcome Bad(ParseOutcome o, string msg) { o.BadArgs = msg; o.Request = null; return o; }

        // ------------------------------------------------------------------ parametric

        /// <summary>Read + range-check the parametric object into r.Parametric. Returns null on
        /// success or a "parametric.<field>: …" message for the first bad field.</summary>
        private static string TryParseParametric(JObject a, MaterialApplyRequest r)
        {
            // Receives the whole argument object. A non-object parametric value and an explicit
            // null each get their own message here.
            var p = a["parametric"];
            if (!(p is JObject po))
                return "parametric: " + (p != null && p.Type != JTokenType.Null
                    ? "expected object, got " + p.Type.ToString().ToLowerInvariant()
                    : "missing (required when representation=parametric)");
            // model must be a string equal to one of ParametricModels.
            var model = Str(po, "model");
            if (model == null) return "parametric.model: missing";
            if (Array.IndexOf(ParametricModels, model) < 0) return "parametric.model: expected pbr";
            var spec = new MaterialParametricSpec { Model = model };

            string err = null;
            // Required fields are checked in this order, and the first failure wins: base_color
            // triplet in 0..1, then metallic, roughness and opacity in 0..1, ior in 1..3, and
            // opacity_roughness in 0..1.
            if ((err = ReadColorTriplet(po, "base_color", 0.0, 1.0, out var bc)) != null) return err;
            spec.BaseColor = bc;
            if ((err = ReadRange(po, "metallic", 0.0, 1.0, out var met)) != null) return err;
            spec.Metallic = met;
            if ((err = ReadRange(po, "roughness", 0.0, 1.0, out var rough)) != null) return err;
            spec.Roughness = rough;
            if ((err = ReadRange(po, "opacity", 0.0, 1.0, out var op)) != null) return err;
            spec.Opacity = op;
            if ((err = ReadRange(po, "ior", 1.0, 3.0, out var ior)) != null) return err;
            spec.Ior = ior;
            if ((err = ReadRange(po, "opacity_roughness", 0.0, 1.0, out var opacityRoughness)) != null) return err;
            spec.OpacityRoughness = opacityRoughness;
            // optional slots: null JSON = absent. clearcoat 0..1, emission 0..10 per channel.
            if (po["clearcoat"] != null && po["clearcoat"].Type != JTokenType.Null)
            {
                // Optional clearcoat must be in 0..1. When it is absent or null, Clearcoat stays
                // null and the digest payload writes "-" for it.
                if ((err = ReadRange(po, "clearcoat", 0.0, 1.0, out var cc)) != null) return err;
                spec.Clearcoat = cc;
            }
            if (po["emission"] != null && po["emission"].Type != JTokenType.Null)
            {
                // Optional emission triplet, each channel 0..10.
                if ((err = ReadColorTriplet(po, "emission", 0.0, 10.0, out var em)) != null) return err;
                spec.Emission = em;
            }
            // UNKNOWN parametric keys are rejected loudly — a typo'd optional slot must never be
            // validated and then silently dropped.
            var knownP = new HashSet<string>(StringComparer.Ordinal)
                { "model", "base_color", "metallic", "roughness", "opacity", "opacity_roughness", "ior", "clearcoat", "emission" };
            // Runs after the value checks, so a bad known field is reported before an unknown one,
            // e.g. "parametric.colour: unknown field".
            foreach (var pp in po.Properties()) if (!knownP.Contains(pp.Name)) return "parametric." + pp.Name + ": unknown field";
            // The spec is attached only after every check has passed.
            r.Parametric = spec;
            return null;
        }

        /// <summary>
        /// Shared range reader. A null or missing field gives "missing", a non-numeric token names
        /// its type, and the bounds are inclusive, so roughness 1.0 passes and 1.01 fails.
        /// </summary>
        private static string ReadRange(JObject p, string field, double lo, double hi, out double value)
        {
            // value is 0 on every error path; callers act on the returned message, not on value.
            value = 0;
            var t = p[field];
            if (t == null || t.Type == JTokenType.Null) return "parametric." + field + ": missing";
            if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)
                return "parametric." + field + ": expected a number, got " + t.Type.ToString().ToLowerInvariant();
            var v = (double)t;
            if (!double.IsFinite(v) || v < lo || v > hi)
                return "parametric." + field + ": expected a number between "
                    + lo.ToString(CultureInfo.InvariantCulture) + " and " + hi.ToString(CultureInfo.InvariantCulture);
            value = v;
            return null;
        }

        /// <summary>
        /// Same contract as ReadRange, applied to a three-element array, with the failing index in
        /// the message, e.g. "parametric.base_color[2]: expected a number, got string".
        /// </summary>
        private static string ReadColorTriplet(JObject p, string field, double lo, double hi, out double[] rgb)
        {
            rgb = null;
            var t = p[field];
            if (t == null || t.Type == JTokenType.Null) return "parametric." + field + ": missing";
            if (!(t is JArray ta) || ta.Count != 3)
                return "parametric." + field + ": expected an array of 3 numbers [r,g,b]";
            var v = new double[3];
            for (int i = 0; i < 3; i++)
            {
                var c = ta[i];
                if (c.Type != JTokenType.Integer && c.Type != JTokenType.Float)
                    return "parametric." + field + "[" + i + "]: expected a number, got " + c.Type.ToString().ToLowerInvariant();
                var d = (double)c;
                if (!double.IsFinite(d) || d < lo || d > hi)
                    return "parametric." + field + "[" + i + "]: expected a number between "
                        + lo.ToString(CultureInfo.InvariantCulture) + " and " + hi.ToString(CultureInfo.InvariantCulture);
                v[i] = d;
            }
            rgb = v;
            return null;
        }

        /// <summary>Invariant-culture `"R"` payload for the manifest/request digests — every field in
        /// contract order, full double round-trip.</summary>
        private static string ParametricDigestPayload(MaterialParametricSpec s)
        {
            // "R" formatting round-trips each double, and the invariant culture keeps '.' as the
            // decimal separator. Equal parameter values therefore always produce the same text and
            // digest. Absent optional slots print "-".
            var inv = CultureInfo.InvariantCulture;
            return "model=" + s.Model
                + "|bc=" + string.Join(",", s.BaseColor.Select(v => v.ToString("R", inv)))
                + "|me=" + s.Metallic.ToString("R", inv)
                + "|ro=" + s.Roughness.ToString("R", inv)
                + "|op=" + s.Opacity.ToString("R", inv)
                + "|ior=" + s.Ior.ToString("R", inv)
                + "|opr=" + s.OpacityRoughness.ToString("R", inv)
                + "|cc=" + (s.Clearcoat?.ToString("R", inv) ?? "-")
                + "|em=" + (s.Emission != null ? string.Join(",", s.Emission.Select(v => v.ToString("R", inv))) : "-");
        }

        /// <summary>
        /// Fails for null, NaN, infinities, zero, negatives and anything over MaxScaleMm.
        /// </summary>
        private static bool ValidScaleMm(double? v) => v != null && double.IsFinite(v.Value) && v.Value > 0 && v.Value <= MaxScaleMm;

        /// <summary>colour_space vocabulary: srgb | linear (= linear_srgb) | data | null.</summary>
        public static string NormalizeColorSpace(string cs)
        {
            if (cs == null) return null;
            // Input is trimmed, lowercased, and has hyphens and spaces turned into underscores
            // before matching, so "Non-Color" becomes "non_color" and maps to data. Unmatched
            // input returns null, which ParseCore treats as "use the role default".
            switch (cs.Trim().ToLowerInvariant().Replace('-', '_').Replace(" ", "_"))
            {
                case "srgb": case "s_rgb": case "color": case "srgb_texture": return "srgb";
                case "linear": case "lin": case "linear_srgb": case "scene_linear": return "linear";
                case "data": case "raw": case "non_color": case "noncolor": case "non_colour": case "utility": return "data";
                default: return null;
            }
        }

        /// <summary>normal_convention vocabulary: opengl | directx | none; unknown → "?" (the caller
        /// decides the loud failure); null → null.</summary>
        public static string NormalizeNormalConvention(string nc)
        {
            if (nc == null) return null;
            // Hyphens and underscores are removed rather than replaced, so "Y-Up" and "y_up" both
            // become "yup" and map to opengl. A blank string trims to "" and means none; any other
            // unknown value becomes "?".
            switch (nc.Trim().ToLowerInvariant().Replace("-", "").Replace("_", ""))
            {
                case "opengl": case "gl": case "ogl": case "yup": return "opengl";
                case "directx": case "dx": case "ydown": return "directx";
                case "none": case "": return "none";
                default: return "?";
            }
        }

        /// <summary>Role aliases → canonical role name (null in → null out; unknown → as given, lowercased).</summary>
        public static string NormalizeRole(string role)
        {
            if (role == null) return null;
            // Aliases are compared trimmed and lowercased. Anything else passes through in that
            // same form for the Roles membership check.
            switch (role.Trim().ToLowerInvariant())
            {
                case "ao": return "ambient_occlusion";
                case "basecolor": case "albedo": case "diffuse": return "base_color";
                case "alpha": return "opacity";
                case "emission": return "emissive";
                default: return role.Trim().ToLowerInvariant();
            }
        }

        // ------------------------------------------------------------------ small parse helpers

        private static string Str(JObject o, string k)
        {
            // An absent key and a JSON null both give null, which callers read as "not given".
            var t = o[k];
            if (t == null || t.Type == JTokenType.Null) return null;
            // Newtonsoft's reader can turn date-like strings into Date tokens; writing them back
            // out here keeps such fields usable as strings. A DateTime of unspecified kind is
            // marked UTC before formatting.
            if (t.Type == JTokenType.Date)
            {
                // Date JValues are serialized as round-trip ISO-8601 so DateTimeOffset.TryParse accepts
                // them and `value == parse(string(value))` holds.
                var raw = ((JValue)t).Value;
                if (raw is DateTimeOffset dto) return dto.ToString("o", CultureInfo.InvariantCulture);
                if (raw is DateTime dt) return (dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt).ToString("o", CultureInfo.InvariantCulture);
            }
            // Guid and Uri tokens are returned as their text.
            if (t.Type == JTokenType.Guid || t.Type == JTokenType.Uri)
                return t.ToString();
            // Any other type aborts the whole parse through WrongTypeException, which Parse
            // catches.
            if (t.Type != JTokenType.String) throw new WrongTypeException(PathOf(t), t.Type);
            return (string)t;
        }

        /// <summary>
        /// Returns "(root)" for a token with no path and "(field)" if reading the path throws.
        /// </summary>
        private static string PathOf(JToken t) { try { return string.IsNullOrEmpty(t?.Path) ? "(root)" : t.Path; } catch { return "(field)"; } }

        /// <summary>
        /// Accepts a JSON integer, a float with no fractional part, or a digit-only string; 12.5,
        /// "1e3", "-5" and " 7" all give null. Negative integers pass through, so callers must
        /// check the sign.
        /// </summary>
        private static long? PosLong(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Integer) return (long)t;
            if (t.Type == JTokenType.Float)
            {
                var d = (double)t;
                if (!double.IsFinite(d) || d != Math.Floor(d) || d > 9.223372036854776e18) return null;
                return (long)d;
            }
            if (t.Type == JTokenType.String && long.TryParse((string)t, NumberStyles.None, CultureInfo.InvariantCulture, out var v)) return v;
            return null;
        }

        /// <summary>
        /// Only numeric tokens count. A numeric string such as "500" gives null, unlike in PosLong.
        /// </summary>
        private static double? Num(JToken t)
        {
            if (t == null) return null;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) { var d = (double)t; return double.IsFinite(d) ? d : (double?)null; }
            return null;
        }

        /// <summary>Clean up the display_name. When it is missing, it is derived from the material id:
        /// the "material_" prefix and the trailing _NNNN suffix are stripped and underscores become
        /// spaces. Control chars and brackets are dropped, whitespace collapsed, capped at 80.</summary>
        public static string SanitizeDisplayName(string raw, string materialId)
        {
            // With no usable name, the id is trimmed down step by step: "material_oak_floor_0080"
            // → "oak_floor_0080" → "oak_floor" → "oak floor".
            var n = raw;
            if (string.IsNullOrWhiteSpace(n))
            {
                n = materialId ?? "material";
                if (n.StartsWith("material_", StringComparison.Ordinal)) n = n.Substring(9);
                var lastU = n.LastIndexOf('_');
                if (lastU > 0) n = n.Substring(0, lastU);          // drop _0080 suffix
                n = n.Replace('_', ' ');
            }
            var sb = new StringBuilder();
            // Control characters and square brackets are removed; brackets are the delimiters
            // BuildMaterialName puts around id@version.
            foreach (var ch in n) if (!char.IsControl(ch) && ch != '[' && ch != ']') sb.Append(ch);
            // Runs of whitespace collapse to one space, so "  Oak   Floor " becomes "Oak Floor".
            // The 80-char cut is trimmed again, and an empty result becomes "material".
            n = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            if (n.Length > 80) n = n.Substring(0, 80).Trim();
            return n.Length > 0 ? n : "material";
        }

        /// <summary>Stable managed-material name: "DTB <displayName> [id@version]", with a
        /// " (N)" suffix when a collision index is given.</summary>
        public static string BuildMaterialName(MaterialApplyRequest r, int collisionIndex = 0)
            => "DTB " + r.DisplayName + " [" + r.MaterialId + "@" + r.MaterialVersion + "]" + (collisionIndex > 0 ? " (" + (collisionIndex + 1).ToString(CultureInfo.InvariantCulture) + ")" : "");

        // ------------------------------------------------------------------ digests

        public static string Sha256Hex(string text)
        {
            // Hashes the UTF-8 bytes of the text, treating null as empty, and returns 64 lowercase
            // hex chars.
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new StringBuilder(64);
                foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Digest of the declared (role, sha256, bytes) shape plus colour space and normal
        /// convention per file, or the parameter payload for parametric materials.</summary>
        public static string ComputeManifestDigest(MaterialApplyRequest r)
        {
            // The header is id@version|profile. File lines are sorted by role using ordinal
            // comparison, so the order of files in the request does not change the digest. URLs
            // are not part of it, so the same files served from another host give the same digest.
            var sb = new StringBuilder();
            sb.Append(r.MaterialId).Append('@').Append(r.MaterialVersion).Append('|').Append(r.Profile);
            if (r.Representation == "parametric" && r.Parametric != null)
                sb.Append("|parametric").Append('\n').Append(ParametricDigestPayload(r.Parametric));
            else foreach (var f in r.Files.OrderBy(x => x.Role, StringComparer.Ordinal))
                sb.Append('\n').Append(f.Role).Append(':').Append(f.Sha256).Append(':').Append(f.Bytes.ToString(CultureInfo.InvariantCulture))
                  .Append(':').Append(f.ColorSpace).Append(':').Append(f.NormalConvention ?? "");
            return Sha256Hex(sb.ToString());
        }

        /// <summary>Digest of the normalized request — every parameter that changes what gets applied
        /// or compared. Same key + different digest ⇒ IDEMPOTENCY_CONFLICT at the handler. The ticket
        /// id and expiry are not part of it.</summary>
        public static string ComputeRequestDigest(MaterialApplyRequest r)
        {
            // Every normalised field goes into one "|"-separated line. Targets and shared-impact
            // ids are sorted, so their list order does not matter, but the display name, scale,
            // rotation and replace policy all change the digest. File URLs are not included.
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("v1|").Append(r.MaterialId).Append('|').Append(r.MaterialVersion).Append('|').Append(r.Profile).Append('|').Append(r.ManifestDigest)
              .Append("|tl=").Append(r.TargetLayer != null ? r.TargetLayer + (r.IncludeSublayers ? "/*" : "") : "-")
              .Append("|ti=").Append(string.Join(",", r.Targets.Select(t => t.ObjectId.ToLowerInvariant() + ":" + t.AssignmentLevel + ":" + string.Join("/", t.InstancePath.Select(x => x.ToLowerInvariant()))).OrderBy(x => x, StringComparer.Ordinal)))
              .Append("|m=").Append(r.MappingMode).Append("|s=").Append(r.ScaleXmm?.ToString("R", inv) ?? "-").Append('x').Append(r.ScaleYmm?.ToString("R", inv) ?? "-")
              .Append("|o=").Append(r.RotationDeg.ToString("R", inv)).Append(':').Append(r.GrainAxis)
              .Append("|p=").Append(r.ReplacePolicy).Append("|a=").Append(r.AlphaMode)
              .Append("|sc=").Append(r.Scope).Append(':').Append(string.Join(",", r.SharedImpact.OrderBy(x => x, StringComparer.Ordinal)))
              .Append("|sd=").Append(r.ScopeDigest ?? "-")
              .Append("|er=").Append(r.ExpectedRevision?.ToString(inv) ?? "-")
              .Append("|n=").Append(r.DisplayName);
            // A missing top-level convention prints "-", so leaving it out and giving "none"
            // produce different digests.
            sb.Append("|nc=").Append(r.TopNormalConvention ?? "-");
            foreach (var f in r.Files.OrderBy(x => x.Role, StringComparer.Ordinal))
                // file attributes sorted by role: sha256, bytes, colour space and normal convention
                sb.Append("|f=").Append(f.Role).Append(':').Append(f.Sha256).Append(':')
                  .Append(f.Bytes.ToString(inv)).Append(':').Append(f.ColorSpace).Append(':')
                  .Append(f.NormalConvention ?? "-");
            // Parametric materials carry NO files — the parameter payload IS the material content.
            if (r.Representation == "parametric" && r.Parametric != null)
                sb.Append("|pm=").Append(ParametricDigestPayload(r.Parametric));
            return Sha256Hex(sb.ToString());
        }

        /// <summary>reuse-v2 key: manifest digest, alpha mode, the material UV rotation and — for file
        /// materials — the bound channels (role, sha256, colour space, normal convention), so requests
        /// that bind differently or at a different UV orientation never share a reused material.</summary>
        public static string MaterialReuseKey(MaterialApplyRequest r, IEnumerable<string> boundRoles)
        {
            // Only files whose role is in boundRoles contribute, sorted by role; a null boundRoles
            // adds no file tuples. A missing normal convention is written as "opengl" here, unlike
            // the "-" used in the request digest.
            var bound = new HashSet<string>(boundRoles ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var sb = new StringBuilder("reuse-v2|").Append(r.ManifestDigest).Append("|a=").Append(r.AlphaMode)
                .Append("|uvr=").Append(r.MaterialUvRotationDeg.ToString("R", CultureInfo.InvariantCulture));
            // Parametric: the manifest digest covers the whole payload, so the file tuple is skipped.
            if (r.Representation != "parametric" || r.Parametric == null)
            {
                foreach (var f in r.Files.Where(x => bound.Contains(x.Role)).OrderBy(x => x.Role, StringComparer.Ordinal))
                    sb.Append("|c=").Append(f.Role).Append(':').Append(f.Sha256).Append(':').Append(f.ColorSpace).Append(':').Append(f.NormalConvention ?? "opengl");
            }
            return Sha256Hex(sb.ToString());
        }

        /// <summary>Parametric materials always bind PBR base color; file materials need the base_color file.</summary>
        public static bool HasBindableBaseColor(MaterialApplyRequest r)
            => r.Representation == "parametric" ? r.Parametric != null : r.Files.Any(f => f.Role == "base_color" && IsBoundRole(r, f.Role));

        /// <summary>Roles that bind to the material; opacity only when the alpha mode is not opaque.</summary>
        public static bool IsBoundRole(MaterialApplyRequest r, string role)
            => role == "base_color" || role == "normal" || role == "roughness" || role == "metallic"
               || role == "ambient_occlusion" || role == "displacement" || role == "emissive"
               || (role == "opacity" && r.AlphaMode != "opaque");

        /// <summary>Lowercased (GUID) target ids, sorted — the material digest input for the scope gate.</summary>
        public static string ComputeScopeDigest(IEnumerable<string> objectIds)
            => Sha256Hex(string.Join("\n", objectIds.Select(x => x.ToLowerInvariant()).OrderBy(x => x, StringComparer.Ordinal)));

        /// <summary>Stable operation id from the request digest (one apply = one undo step).</summary>
        public static string OperationIdFor(MaterialApplyRequest r)
            => "mapply_" + r.RequestDigest.Substring(0, 32);

        // ------------------------------------------------------------------ pixel transforms
        // Pure byte math (no System.Drawing).

        /// <summary>True when this file's normals need their green channel flipped to reach the
        /// plugin's OpenGL convention (normal maps in DirectX convention).</summary>
        public static bool NeedsGreenFlip(MaterialFileSpec f)
            => f != null && f.Role == "normal" && f.NormalConvention == "directx";

        /// <summary>Binarize to a black/white mask: when any pixel is not fully opaque the alpha
        /// channel is thresholded at 128, otherwise the mean of the colour channels is. Kept pixels
        /// become opaque white, dropped ones transparent black.</summary>
        public static void BinarizeOpacityBgra32(byte[] px, int width, int height, int stride)
        {
            // The geometry must fit: stride at least width × 4 bytes, and stride × height within
            // the buffer. Otherwise an ArgumentException is thrown before any byte changes.
            if (px == null) throw new ArgumentNullException(nameof(px));
            if (width <= 0 || height <= 0 || stride < width * 4 || (long)stride * height > px.Length)
                throw new ArgumentException("bad pixel buffer geometry");
            // First pass: any alpha below 255 switches the whole image to alpha thresholding, and
            // the outer loop stops as soon as one such pixel is found.
            bool hasAlpha = false;
            for (int y = 0; y < height && !hasAlpha; y++)
                for (int x = 0; x < width; x++) if (px[y * stride + x * 4 + 3] < 255) { hasAlpha = true; break; }
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int p = y * stride + x * 4;
                    // In BGRA order, alpha sits at offset 3. Without alpha, the integer mean of B,
                    // G and R decides: (100 + 150 + 200) / 3 = 150 ≥ 128, so that pixel is kept.
                    bool keep = (hasAlpha ? px[p + 3] : (px[p] + px[p + 1] + px[p + 2]) / 3) >= 128;
                    byte v = keep ? (byte)255 : (byte)0;
                    // Kept pixels become 255,255,255,255 and dropped ones 0,0,0,0, written in
                    // place.
                    px[p] = v; px[p + 1] = v; px[p + 2] = v; px[p + 3] = keep ? (byte)255 : (byte)0;
                }
        }

        /// <summary>Invert the green channel (DirectX → OpenGL normal maps).</summary>
        public static void FlipGreenBgra32(byte[] px, int width, int height, int stride)
        {
            if (px == null) throw new ArgumentNullException(nameof(px));
            if (width <= 0 || height <= 0 || stride < width * 4 || (long)stride * height > px.Length)
                throw new ArgumentException("bad pixel buffer geometry");
            // Offset 1 is green in BGRA. 255 − g maps 200 to 55, and applying the flip twice
            // restores the image. Alpha and the other channels are untouched.
            for (int y = 0; y < height; y++)
            {
                int row = y * stride;
                for (int x = 0; x < width; x++) px[row + x * 4 + 1] = (byte)(255 - px[row + x * 4 + 1]);
            }
        }

        /// <summary>World mm → document model units. Pure conversion; rejects nonsense units.</summary>
        public static double MmToDocUnits(double mm, double docUnitsPerMm)
        {
            // The negated comparison also rejects NaN. For example, 1000 mm at 0.001 units per mm
            // (metres) gives 1.
            if (!(docUnitsPerMm > 0) || !double.IsFinite(docUnitsPerMm)) throw new ArgumentException("bad unit scale");
            return mm * docUnitsPerMm;
        }

        // ------------------------------------------------------------------ assignment + result shape

        /// <summary>ObjectMaterialSource code → the assignment_source name: ByLayer=0, ByObject=1,
        /// ByParent=3; any other code is ByOther.</summary>
        public static string AssignmentSourceName(int materialSource)
        {
            // For example, 0 gives ByLayer and 2 gives ByOther.
            switch (materialSource)
            {
                case 0: return "ByLayer";
                case 1: return "ByObject";
                case 3: return "ByParent";
                default: return "ByOther";
            }
        }

        /// <summary>Build the canonical tool result (every key always present — nullable fields carry an
        /// explicit null, never an absent key). `status` shapes:
        ///  committed → error_code null, new_revision as given, undo_steps 1, at least one affected target;
        ///  rejected / rolled_back → a non-rollback error code, new_revision null, undo_steps 0;
        ///  rollback_failed → error_code ROLLBACK_FAILED, model_writes_halted true.</summary>
        public static JObject BuildResult(MaterialApplyRequest r, string status, string errorCode,
            long originalRevision, long? newRevision, IReadOnlyList<string> affected,
            bool idempotentReplay = false)
        {
            // Each status owns its error_code: committed ⇒ null by construction; rollback_failed ⇒ the
            // reserved ROLLBACK_FAILED regardless of what the caller passed.
            bool committed = status == "committed", rollbackFailed = status == "rollback_failed";
            // The status must be one of four names; anything else throws.
            if (!committed && !rollbackFailed && status != "rejected" && status != "rolled_back")
                throw new ArgumentException("unknown status " + status);
            // The caller's errorCode is ignored for committed and rollback_failed. rejected and
            // rolled_back must supply a code that is not ROLLBACK_FAILED.
            if (committed) errorCode = null;
            else if (rollbackFailed) errorCode = RollbackFailed;
            else if (errorCode == null || errorCode == RollbackFailed)
                throw new ArgumentException("rejected/rolled_back needs a non-rollback error code");
            var aff = new JArray();
            // Affected ids are copied only for committed results; every other status reports an
            // empty array.
            if (committed && affected != null) foreach (var id in affected) aff.Add(id);
            if (committed && aff.Count == 0) throw new ArgumentException("committed needs at least one affected target");
            // original_revision below zero is reported as 0. new_revision is null unless the
            // result is committed with a value, and undo_steps is 1 only when committed.
            return new JObject
            {
                ["schema_name"] = "material_apply_result",
                ["schema_version"] = "1.0",
                ["operation_id"] = OperationIdFor(r),
                ["idempotency_key"] = r.IdempotencyKey,
                ["request_digest"] = r.RequestDigest,
                ["status"] = status,
                ["error_code"] = errorCode == null ? JValue.CreateNull() : (JToken)errorCode,
                ["idempotent_replay"] = idempotentReplay,
                ["original_revision"] = originalRevision < 0 ? 0L : originalRevision,
                ["new_revision"] = committed && newRevision != null ? (JToken)newRevision.Value : JValue.CreateNull(),
                ["affected_targets"] = aff,
                ["material_id"] = r.MaterialId,
                ["material_version"] = r.MaterialVersion,
                ["resolution_profile"] = r.Profile,
                ["resolved_manifest_digest"] = r.ManifestDigest,
                ["undo_steps"] = committed ? 1 : 0,
                ["model_writes_halted"] = rollbackFailed
            };
        }

        /// <summary>Result keys in schema (required) order.</summary>
        public static readonly string[] ResultKeys = {
            "schema_name","schema_version","operation_id","idempotency_key","request_digest","status","error_code",
            "idempotent_replay","original_revision","new_revision","affected_targets","material_id","material_version",
            "resolution_profile","resolved_manifest_digest","undo_steps","model_writes_halted"};

        /// <summary>
        /// Thrown only by Str and caught only by Parse. Its message is the field path plus the
        /// token type, e.g. "files[0].role: expected string, got integer".
        /// </summary>
        private sealed class WrongTypeException : Exception
        {
            public WrongTypeException(string path, JTokenType got) : base(path + ": expected string, got " + got.ToString().ToLowerInvariant()) { }
        }
    }
}
