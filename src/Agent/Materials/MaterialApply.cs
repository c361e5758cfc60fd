/*
 * Applies a material package to document objects through an IMaterialHost and reports the outcome
 * as a ToolResult. Execute parses the arguments, checks the per-document halt set and the
 * idempotency ledger, asks the host for a preflight, and validates it with EvaluatePreflight. If
 * everything passes, it provisions the texture files (skipped for parametric requests), calls the
 * host's Apply, and wraps the outcome with host details. The ledger and halt set are static and
 * guarded by one lock, so every service instance in the process shares them. Host calls and
 * provisioning run outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// One texture file of the package; ProvisionedFile keeps this spec so HostDetails can read the
    /// role back.
    /// </summary>
    public sealed class MaterialFileSpec
    {
        public string Role;          // base_color | roughness | metallic | normal | emissive | opacity | height | ao
        public string Url;
        public long Bytes;
        public string Sha256;
        public string ColorSpace;
        public string NormalConvention;
        public int? Width;
        public int? Height;
    }

    /// <summary>
    /// Numeric material values; a request whose Representation is "parametric" skips file
    /// provisioning in Execute.
    /// </summary>
    public sealed class MaterialParametricSpec
    {
        public string Model;
        public double[] BaseColor;
        public double Metallic;
        public double Roughness;
        public double Opacity;
        public double Ior;
        public double OpacityRoughness;
        public double? Clearcoat;
        public double[] Emission;
    }

    public sealed class MaterialTargetSpec
    {
        public string ObjectId;
        public List<string> InstancePath = new List<string>();
        public string AssignmentLevel = "object";
    }

    /// <summary>
    /// Parsed request produced by MaterialApplyContract.Parse; Execute and EvaluatePreflight only
    /// read it.
    /// </summary>
    public sealed class MaterialApplyRequest
    {
        public string MaterialId;
        public string MaterialVersion;
        public string Profile;
        public string DisplayName;
        public string IdempotencyKey;
        public MaterialParametricSpec Parametric;
        /// <summary>
        /// Execute reads or writes the ledger only when this is true, even though IdempotencyKey is
        /// always folded into the ledger key.
        /// </summary>
        public bool IdempotencyKeyProvided;
        public List<MaterialFileSpec> Files = new List<MaterialFileSpec>();
        public List<MaterialTargetSpec> Targets = new List<MaterialTargetSpec>();
        public string TicketId;
        public string TopNormalConvention;
        public string GrainAxis = "none";
        public string AlphaMode = "opaque";
        /// <summary>
        /// EvaluatePreflight accepts targets inside block definitions only when this is
        /// "explicit_shared_impact".
        /// </summary>
        public string Scope = "instance_only";
        /// <summary>
        /// Ids are matched case-insensitively against each definition target's SharedReferenceIds.
        /// </summary>
        public List<string> SharedImpact = new List<string>();
        public bool ScaleDefaulted;
        public DateTimeOffset? TicketExpiresAt;
        /// <summary>
        /// When set, it must equal the preflight revision, or the request is rejected as
        /// STALE_TARGET.
        /// </summary>
        public long? ExpectedRevision;
        public string TargetLayer;
        public bool IncludeSublayers;
        public string MappingMode;
        public double? ScaleXmm;
        public double? ScaleYmm;
        public double RotationDeg;
        // planar/box mappings carry no extra uv rotation; every other mapping
        // uses RotationDeg as the material's uv rotation.
        public double MaterialUvRotationDeg
        {
            get
            {
                return (this.MappingMode == "planar" || this.MappingMode == "box")
                    ? 0.0 : this.RotationDeg;
            }
        }
        /// <summary>
        /// Only "fail_if_assigned" and "skip_if_assigned" change preflight; any other value passes
        /// regardless of existing assignments.
        /// </summary>
        public string ReplacePolicy;
        /// <summary>
        /// When present, it must equal the digest computed from the resolved target ids.
        /// </summary>
        public string ScopeDigest;
        public string ManifestDigest;
        /// <summary>
        /// Stored with each ledger entry; a reused key replays only when this matches and is an
        /// IDEMPOTENCY_CONFLICT otherwise.
        /// </summary>
        public string RequestDigest;
        public string Representation = "material";
        public long DeclaredBytes;
        /// <summary>
        /// A rejection code set at parse time but reported only after preflight passes, so the
        /// result carries the document revision; BUDGET_EXCEEDED gets a budget message and any
        /// other code the face/slot message.
        /// </summary>
        public string PendingRejection;
    }

    /// <summary>
    /// Per-target state reported by the host during preflight; HostDetails echoes it as
    /// previous_assignment.
    /// </summary>
    public sealed class HostTargetFact
    {
        public string ObjectId;
        public bool Found;
        public bool IsDefinitionGeometry;
        public string PreviousSource;            // source of the current object-level assignment
        public bool HasObjectMaterial;           // any object-level assignment (replace policies)
        public string PreviousMaterialName;      // for undo rollback
        /// <summary>
        /// Every id here must appear in the request's SharedImpact before definition geometry may
        /// be changed.
        /// </summary>
        public List<string> SharedReferenceIds = new List<string>();
    }

    /// <summary>
    /// A LocalFailure is returned by Execute unchanged, while ErrorCode becomes a rejection through
    /// EvaluatePreflight.
    /// </summary>
    public sealed class HostPreflight
    {
        public string ErrorCode;
        public string Diagnostic;
        public long Revision;
        public List<HostTargetFact> Targets = new List<HostTargetFact>();
        public ToolResult LocalFailure;
    }

    public sealed class HostApplyOutcome
    {
        public string Status;
        public string ErrorCode;
        public long? NewRevision;
        public List<string> Affected = new List<string>();
        public string CreatedOrReused;            // created | reused
        public int EmbeddedBitmaps;
        public string MaterialName;
        public JObject Mapping;
        public List<string> BoundChannels = new List<string>();
        public List<string> IgnoredChannels = new List<string>();
        public JObject RollbackData;
        public string Diagnostic;
        public ToolResult LocalFailure;
    }

    public sealed class MaterialApplyService
    {
        private readonly IMaterialHost _host;
        private readonly MaterialFileProvisioner _files;

        /// <summary>
        /// Static, so it guards state shared by all instances; Execute never holds it across
        /// Preflight, provisioning or Apply.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Maps "docSerial|idempotencyKey" to the request digest and a cloned copy of a committed
        /// result.
        /// </summary>
        private static readonly Dictionary<string, (string Digest, ToolResult Result)> Ledger = new Dictionary<string, (string Digest, ToolResult Result)>(StringComparer.Ordinal);
        /// <summary>
        /// Keys in insertion order, oldest first, used for eviction once the ledger exceeds
        /// capacity.
        /// </summary>
        private static readonly LinkedList<string> LedgerOrder = new LinkedList<string>();
        private const int LedgerCapacity = 256;
        /// <summary>
        /// Document serials whose rollback failed; every later Execute for such a document returns
        /// rollback_failed before reaching the host.
        /// </summary>
        private static readonly HashSet<uint> Halted = new HashSet<uint>();

        public MaterialApplyService(IMaterialHost host, MaterialFileProvisioner files)
        {
            _host = host ?? throw new ArgumentNullException("host");
            _files = files ?? throw new ArgumentNullException("files");
        }

        internal static void ResetStateForTests()
        {
            lock (Gate)
            {
                Ledger.Clear();
                LedgerOrder.Clear();
                Halted.Clear();
            }
        }

        public ToolResult Execute(JObject args, uint docSerial)
        {
            var parsed = MaterialApplyContract.Parse(args);
            if (parsed.BadArgs != null) return ToolResult.Fail(parsed.BadArgs, "material_bad_args");
            var r = parsed.Request;

            // Prefixing the document serial keeps keys independent per document: serial 7 with key
            // "abc" gives "7|abc".
            var key = docSerial.ToString() + "|" + r.IdempotencyKey;
            lock (Gate)
            {
                if (Halted.Contains(docSerial))
                {
                    return Wrap(r, MaterialApplyContract.BuildResult(r, "rollback_failed", null, 0, null, null),
                        null, "Material writes are halted for this document after an earlier rollback failure. Ask the user to check the document (Undo) and reopen it.");
                }
                (string Digest, ToolResult Result) prior;
                // Only an exact repeat, with the same key and the same digest, replays; a
                // different digest falls through and is caught as a conflict after preflight.
                if (r.IdempotencyKeyProvided && Ledger.TryGetValue(key, out prior) && prior.Digest == r.RequestDigest)
                {
                    // Cloning keeps the stored copy from being changed when the flag and summary
                    // are added.
                    var replayed = prior.Result.CloneSafe();
                    if (replayed.data != null) replayed.data["idempotent_replay"] = true;
                    replayed.summary = "Idempotent replay: " + prior.Result.summary;
                    return replayed;
                }
            }

            // Preflight runs outside the lock, so another call may update the ledger meanwhile;
            // the ledger is therefore read again below.
            var pre = _host.Preflight(docSerial, r);
            if (pre.LocalFailure != null) return pre.LocalFailure;

            bool conflict;
            // A conflict is reported only now so the rejection carries the preflight revision.
            lock (Gate) conflict = r.IdempotencyKeyProvided && Ledger.TryGetValue(key, out var prior2) && prior2.Digest != r.RequestDigest;
            if (conflict)
            {
                return Rejected(r, pre, "IDEMPOTENCY_CONFLICT", "idempotency_key was already used for a different request");
            }

            string diag;
            var failure = EvaluatePreflight(r, pre, out diag);
            if (failure != null) return Rejected(r, pre, failure, diag);

            if (r.PendingRejection != null)
            {
                return Rejected(r, pre, r.PendingRejection,
                    r.PendingRejection == "BUDGET_EXCEEDED" ? "declared bytes exceed the profile limit" : "face/slot assignment is not supported on Rhino yet");
            }

            // The message lists the bound roles that are present, for example "(bound:
            // roughness,normal)" when no base_color is bound.
            if (!MaterialApplyContract.HasBindableBaseColor(r))
            {
                return Rejected(r, pre, "VARIANT_UNAVAILABLE",
                    "the package has no bindable base_color channel (bound: " +
                    string.Join(",", r.Files.Select(f => f.Role).Where(x => MaterialApplyContract.IsBoundRole(r, x))) + ")");
            }

            ProvisionOutcome prov;
            if (r.Representation == "parametric")
            {
                prov = new ProvisionOutcome();
            }
            else
            {
                // ProvisionAsync runs on the thread pool and this call blocks until it finishes,
                // which keeps Execute synchronous.
                prov = Task.Run(() => _files.ProvisionAsync(r)).GetAwaiter().GetResult();
                if (prov.ErrorCode != null) return Rejected(r, pre, prov.ErrorCode, prov.Diagnostic);
            }

            // Parametric requests pass an empty file list, since a fresh ProvisionOutcome starts
            // with no files.
            var outcome = _host.Apply(docSerial, r, prov.Files, pre);
            if (outcome.LocalFailure != null) return outcome.LocalFailure;
            // The halt affects later calls only; this call still builds and returns its own
            // rollback_failed result.
            if (outcome.Status == "rollback_failed")
            {
                lock (Gate) Halted.Add(docSerial);
            }

            var result = MaterialApplyContract.BuildResult(r, outcome.Status, outcome.ErrorCode, pre.Revision, outcome.NewRevision, outcome.Affected);
            var wrapped = Wrap(r, result, HostDetails(r, pre, outcome, prov), outcome.Diagnostic);

            // Only committed results are recorded, so retrying a key after a rejection or failure
            // runs the full path again.
            if (outcome.Status == "committed" && r.IdempotencyKeyProvided)
            {
                lock (Gate)
                {
                    Ledger[key] = (r.RequestDigest, wrapped.CloneSafe());
                    LedgerOrder.AddLast(key);
                    // With capacity 256, the 257th recorded key evicts the oldest entry from both
                    // collections.
                    while (LedgerOrder.Count > LedgerCapacity)
                    {
                        Ledger.Remove(LedgerOrder.First.Value);
                        LedgerOrder.RemoveFirst();
                    }
                }
            }
            return wrapped;
        }

        /// <summary>
        /// Returns the first failing error code, with diag set, or null when the request may
        /// proceed; the order of checks decides which code is reported.
        /// </summary>
        public static string EvaluatePreflight(MaterialApplyRequest r, HostPreflight pre, out string diag)
        {
            diag = null;
            if (pre.ErrorCode != null) { diag = pre.Diagnostic; return pre.ErrorCode; }
            if (pre.Targets.Count == 0) { diag = "no objects matched the targets"; return "TARGET_NOT_FOUND"; }

            var notFound = pre.Targets.Where(t => !t.Found).Select(t => t.ObjectId).ToList();
            if (notFound.Count > 0) { diag = notFound.Count.ToString() + " target object(s) not found"; return "TARGET_NOT_FOUND"; }

            // Without explicit_shared_impact, any definition target is rejected; with it, every
            // shared reference id must be covered, and an empty id list always passes.
            foreach (var shared in pre.Targets.Where(t => t.IsDefinitionGeometry))
            {
                if (r.Scope != "explicit_shared_impact")
                {
                    diag = "target is inside a block definition shared by " + shared.SharedReferenceIds.Count.ToString() + " instance(s)";
                    return "SHARED_INSTANCE_SCOPE";
                }
                var covered = new HashSet<string>(r.SharedImpact, StringComparer.OrdinalIgnoreCase);
                if (!shared.SharedReferenceIds.All(covered.Contains))
                {
                    diag = "shared_impact does not cover every instance of the block definition";
                    return "SHARED_INSTANCE_SCOPE";
                }
            }

            if (r.ExpectedRevision != null && r.ExpectedRevision.Value != pre.Revision) { diag = "document revision changed"; return "STALE_TARGET"; }

            if (r.ScopeDigest != null)
            {
                var computed = MaterialApplyContract.ComputeScopeDigest(pre.Targets.Select(t => t.ObjectId));
                if (computed != r.ScopeDigest) { diag = "scope_digest does not match the resolved targets"; return "SCOPE_DIGEST_MISMATCH"; }
            }

            if (r.ReplacePolicy == "fail_if_assigned")
            {
                // Rejects if even one target has an object-level material.
                if (pre.Targets.Any(t => t.HasObjectMaterial)) { diag = "a target already has an object-level material (replace_policy=fail_if_assigned)"; return "TARGET_ALREADY_ASSIGNED"; }
            }
            if (r.ReplacePolicy == "skip_if_assigned")
            {
                // Rejects only when every target is assigned: with three targets of which two are
                // assigned, fail_if_assigned rejects but skip_if_assigned passes.
                if (pre.Targets.All(t => t.HasObjectMaterial)) { diag = "every target already has an object-level material (replace_policy=skip_if_assigned)"; return "STALE_TARGET"; }
            }
            return null;
        }

        private static ToolResult Rejected(MaterialApplyRequest r, HostPreflight pre, string code, string diag)
        {
            // Revision falls back to 0 when there is no preflight.
            var result = MaterialApplyContract.BuildResult(r, "rejected", code, pre?.Revision ?? 0, null, null);
            return Wrap(r, result, null, diag);
        }

        /// <summary>
        /// Copies the contract result and adds material, profile and undo_committed; a committed
        /// status becomes a successful ToolResult, and any other status becomes a failure.
        /// </summary>
        private static ToolResult Wrap(MaterialApplyRequest r, JObject result, JObject rhino, string diag)
        {
            var status = result.Value<string>("status");
            var errorCode = result.Value<string>("error_code");

            var data = (JObject)result.DeepClone();
            data["material"] = r.MaterialId + "@" + r.MaterialVersion;
            data["profile"] = r.Profile;
            data["undo_committed"] = status == "committed";
            // Host details only fill keys the contract result lacks, so they never overwrite its
            // fields.
            if (rhino != null) { foreach (var prop in rhino.Properties()) if (data[prop.Name] == null) data[prop.Name] = prop.Value.DeepClone(); }

            if (status == "committed")
            {
                // The successful result's objectIds come straight from affected_targets, so the
                // summary count and the id list always agree.
                var affectedTargets = (JArray)result["affected_targets"];
                var affected = affectedTargets.Count;
                return new ToolResult
                {
                    ok = true,
                    objectIds = affectedTargets.Select(x => x.Value<string>()).ToList(),
                    summary = "Applied material " + r.MaterialId + "@" + r.MaterialVersion + " (" + r.Profile + ") to " + affected.ToString() + " object(s); one undo step.",
                    data = data,
                };
            }

            // For example, "TARGET_NOT_FOUND: 2 target object(s) not found"; a null code reads
            // "error".
            var failure = ToolResult.Fail((errorCode ?? "error") + (string.IsNullOrEmpty(diag) ? "" : ": " + diag), errorCode);
            failure.summary = "apply_material " + status + " (" + errorCode + ")";
            failure.data = data;
            return failure;
        }

        /// <summary>
        /// Builds the host-specific block that Wrap merges into committed data: previous
        /// assignments, mapping, bound and ignored channels, and cache and download counts.
        /// </summary>
        private static JObject HostDetails(MaterialApplyRequest r, HostPreflight pre, HostApplyOutcome o, ProvisionOutcome prov)
        {
            var prev = new JArray();
            foreach (var t in pre.Targets) prev.Add(new JObject { ["object_id"] = t.ObjectId, ["source"] = t.PreviousSource, ["had_object_material"] = t.HasObjectMaterial });
            var details = new JObject
            {
                ["material_name"] = o.MaterialName,
                ["created_or_reused"] = o.CreatedOrReused,
                ["previous_assignment"] = prev,
                ["mapping"] = o.Mapping ?? new JObject { ["mode"] = r.MappingMode },
                ["bound_channels"] = new JArray(o.BoundChannels),
                ["ignored_channels"] = new JArray(o.IgnoredChannels),
                ["embedded_bitmaps"] = o.EmbeddedBitmaps,
                ["cache_hits"] = prov.CacheHits,
                ["downloaded_bytes"] = prov.DownloadedBytes,
            };
            // Any green-flipped file marks the normal map as converted from the DirectX
            // convention.
            if (prov.Files.Any(f => f.GreenFlipped)) details["normal_converted_from"] = "directx";
            if (prov.Files.Any(f => f.Spec.Role == "opacity") && r.AlphaMode != "opaque")
            {
                // Reported only for non-opaque alpha with an opacity file; a binarized mask reads
                // "mask_binarized_0.5", otherwise "blend_continuous".
                details["opacity_mode"] = prov.Files.Any(f => f.MaskBinarized) ? "mask_binarized_0.5" : "blend_continuous";
            }
            if (o.RollbackData != null) details["rollback"] = o.RollbackData;
            return details;
        }
    }

    public sealed class ProvisionedFile
    {
        public MaterialFileSpec Spec;
        public string Path;
        public bool FromCache;
        public bool GreenFlipped;
        public int Width;
        public int Height;
        public bool MaskBinarized;
    }

    /// <summary>
    /// Files defaults to empty, so HostDetails' Any checks are false for parametric requests.
    /// </summary>
    public sealed class ProvisionOutcome
    {
        public string ErrorCode;
        public string Diagnostic;
        public int CacheHits;
        public List<ProvisionedFile> Files = new List<ProvisionedFile>();
        public long DownloadedBytes;
    }
}
