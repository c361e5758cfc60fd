/*
 * Stages geometry changes to a Rhino document in three timed phases and reports what happened.
 * StagedDocWriter wraps the live RhinoDoc. It reports the model's unit scale and the document's
 * bounding box, turns raw values into GeometryBase, and collects facts about them such as
 * validity, closedness, box and size. It also adds, deletes, replaces and reads back objects by
 * GUID string. StagedWriteCommitter.Run first checks every intent in a session through the writer
 * and StagedWriteValidator without writing anything. It then creates the needed layers and applies
 * the accepted intents, and finally reads the written objects back into per-layer counts and a
 * combined box. Each phase has its own time budget plus an optional abort delegate, and every
 * failure is reported through Code and Error on the returned outcome.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace RhinoAIRender.Agent.Staged {

    /// <summary>The production writer, backed by the live RhinoDoc.</summary>
    internal sealed class StagedDocWriter : IStagedDocWriter {
        /// <summary>
        /// The live document that every member reads or writes. It is set once in the constructor.
        /// </summary>
        readonly RhinoDoc _doc;

        public StagedDocWriter(RhinoDoc doc) { _doc = doc; }

        /// <summary>
        /// Builds the context the validator uses: meters per model unit and the document's overall
        /// box. Each part has its own try, so a failure in one leaves that part at its default
        /// (MetersPerUnit 1.0, DocBoxValid false) without affecting the other.
        /// </summary>
        public StagedValidationContext Context() {
            var ctx = new StagedValidationContext();
            try {
                var units = _doc.ModelUnitSystem;
                // A model with no unit system is treated as scale 1.0. Millimeters, for example,
                // gives 0.001.
                double convert = units == UnitSystem.None ? 1.0
                    : RhinoMath.UnitScale(units, UnitSystem.Meters);
                // A zero, negative, infinite or NaN scale is ignored, so MetersPerUnit keeps its
                // default of 1.0.
                if (convert > 0 && !double.IsInfinity(convert) && !double.IsNaN(convert))
                    ctx.MetersPerUnit = convert;
            } catch { ctx.MetersPerUnit = 1.0; }
            try {
                var bb = _doc.Objects.BoundingBox;
                // An empty document yields an invalid box, which leaves DocBox null and
                // DocBoxValid false.
                if (bb.IsValid) {
                    ctx.DocBox = ToArray(bb);
                    ctx.DocBoxValid = StagedWriteValidator.IsFiniteBox(ctx.DocBox);
                }
            } catch { ctx.DocBoxValid = false; }
            return ctx;
        }

        /// <summary>
        /// Returns early with Supported false when coercion fails, and with IsValid false before
        /// any box is taken when the geometry itself is invalid. The coerced object is handed out
        /// even when the facts will lead to rejection.
        /// </summary>
        public StagedGeometryFacts Inspect(object geometry, bool measure, out object coerced) {
            var f = new StagedGeometryFacts();
            var g = Coerce(geometry, out var typeName);
            coerced = g;
            f.TypeName = typeName;
            if (g == null) { f.Supported = false; return f; }
            f.Supported = true;
            f.IsValid = g.IsValid;
            if (!f.IsValid) return f;

            // The box is stored even when invalid. BBoxValid tells the validator whether to trust
            // it.
            var bb = g.GetBoundingBox(true);
            f.BBoxValid = bb.IsValid;
            f.BBox = ToArray(bb);

            // Closed stays null for surfaces and point-like types, so the commit phase's
            // open-object count never includes them.
            switch (g) {
            case Brep brep:
                f.Closed = brep.IsSolid;
                // A solid brep is measured by volume and an open one by area. Only the area or
                // volume is requested from the mass-property computation.
                if (measure) Measure(f, brep.IsSolid, () => brep.IsSolid
                    ? VolumeOf(VolumeMassProperties.Compute(brep, true, false, false, false))
                    : AreaOf(AreaMassProperties.Compute(brep, true, false, false, false)));
                break;
            case Extrusion ext: {
                f.Closed = ext.IsSolid;
                if (!measure) break;
                // Extrusions are converted to a brep for measuring. If the conversion returns
                // null, MeasureChecked stays false and Measure stays NaN.
                var b = ext.ToBrep(false);
                if (b != null) Measure(f, ext.IsSolid, () => ext.IsSolid
                    ? VolumeOf(VolumeMassProperties.Compute(b, true, false, false, false))
                    : AreaOf(AreaMassProperties.Compute(b, true, false, false, false)));
                break;
            }
            case Mesh mesh:
                // A mesh the document will refuse outright (zero faces).
                f.Closed = mesh.IsClosed;
                // Overrides an IsValid that was true, so a mesh with no faces is rejected even
                // though it passed the geometry's own check.
                if (mesh.Faces.Count == 0) { f.IsValid = false; break; }
                if (measure) Measure(f, mesh.IsClosed, () => mesh.IsClosed
                    ? VolumeOf(VolumeMassProperties.Compute(mesh, true, false, false, false))
                    : AreaOf(AreaMassProperties.Compute(mesh, true, false, false, false)));
                break;
            // Surfaces are always measured by area, and Closed is left null.
            case Surface surf:
                if (measure) Measure(f, false,
                    () => AreaOf(AreaMassProperties.Compute(surf, true, false, false, false)));
                break;
            // Curves are measured by length directly rather than through Measure. An exception
            // here leaves Inspect and becomes null facts in SafeInspect.
            case Curve curve:
                f.Closed = curve.IsClosed;
                if (measure) {
                    f.MeasureChecked = true;
                    f.MeasureKind = "length";
                    f.Measure = curve.GetLength();
                }
                break;
            // SubD records closedness only and is never measured, even when measure is true.
            case SubD sub:
                f.Closed = sub.IsSolid;
                break;
            case PointCloud cloud:
                // ZeroExtentOk lets a degenerate box pass for point-like geometry. A cloud with no
                // points is still marked invalid.
                f.ZeroExtentOk = true;
                if (cloud.Count == 0) f.IsValid = false;
                break;
            case Point _:
            case TextDot _:
            case AnnotationBase _:
                f.ZeroExtentOk = true;
                break;
            default:
                break;
            }
            return f;
        }

        /// <summary>A failed measurement leaves the facts' Measure as NaN.</summary>
        static void Measure(StagedGeometryFacts f, bool solid, Func<double> compute) {
            f.MeasureChecked = true;
            f.MeasureKind = solid ? "volume" : "area";
            try { f.Measure = compute(); }
            catch { f.Measure = double.NaN; }
        }

        static double VolumeOf(VolumeMassProperties p) => p != null ? p.Volume : double.NaN;

        static double AreaOf(AreaMassProperties p) => p != null ? p.Area : double.NaN;

        /// <summary>Converts a raw geometry value to a GeometryBase and reports
        /// its type name. A GeometryBase is passed through as-is; the simple
        /// shapes are converted; anything unsupported comes back null.</summary>
        internal static GeometryBase Coerce(object raw, out string typeName) {
            // typeName starts as the raw CLR type name, so an unsupported value such as a Vector3d
            // reports "Vector3d".
            typeName = raw == null ? "null" : raw.GetType().Name;
            if (raw == null) return null;
            try {
                switch (raw) {
                case GeometryBase g:
                    // A geometry object reports its ObjectType enum name. For example, a LineCurve
                    // reports "Curve".
                    typeName = g.ObjectType.ToString();
                    return g;
                // For the simple shapes, typeName is set to the target type before the validity
                // check. An invalid shape therefore returns null but still reports the type it
                // would have become.
                case Box box: typeName = "Brep";
                    return box.IsValid ? box.ToBrep() : null;
                case BoundingBox bb: typeName = "Brep";
                    return bb.IsValid ? bb.ToBrep() : null;
                case Sphere sph: typeName = "Brep";
                    return sph.IsValid ? sph.ToBrep() : null;
                case Cylinder cyl: typeName = "Brep";
                    // The cylinder is capped at both ends and the cone at its base, so these
                    // become closed breps.
                    return cyl.IsValid ? cyl.ToBrep(true, true) : null;
                case Cone cone: typeName = "Brep";
                    return cone.IsValid ? cone.ToBrep(true) : null;
                case Torus tor: typeName = "Surface";
                    return tor.IsValid ? tor.ToNurbsSurface() : null;
                case Circle c: typeName = "Curve";
                    return c.IsValid ? c.ToNurbsCurve() : null;
                case Arc a: typeName = "Curve";
                    return a.IsValid ? a.ToNurbsCurve() : null;
                case Ellipse e: typeName = "Curve";
                    return e.IsValid ? e.ToNurbsCurve() : null;
                case Line line: typeName = "Curve";
                    return line.IsValid ? new LineCurve(line) : null;
                case Polyline poly: typeName = "Curve";
                    return poly.IsValid ? poly.ToPolylineCurve() : null;
                case Rectangle3d rect: typeName = "Curve";
                    // A rectangle becomes the polyline curve of its corner points.
                    return rect.IsValid ? rect.ToPolyline().ToPolylineCurve() : null;
                case Point3d pt: typeName = "Point";
                    return pt.IsValid ? new Point(pt) : null;
                default:
                    return null;
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// The expired callback lets layer creation stop early. Run treats a return of -2 as that
        /// stop and any other negative as a failure.
        /// </summary>
        public int EnsureLayerPath(string path, Func<bool> expired)
            => Cad.CadBuildExecutor.EnsureLayerPath(_doc, path, expired);

        /// <summary>
        /// An unparsable id, an unknown object and a deleted object all count as absent.
        /// </summary>
        public bool Exists(string id) {
            Guid g;
            if (!Guid.TryParse(id, out g)) return false;
            var o = _doc.Objects.FindId(g);
            return o != null && !o.IsDeleted;
        }

        /// <summary>
        /// Starts from the document's default attributes. An empty name or a negative layer index
        /// keeps the default, and null attribute values are stored as empty strings. Returns the
        /// new id in "D" form, or null when the document returns Guid.Empty.
        /// </summary>
        public string Add(object coerced, int layerIndex, string name,
                          Dictionary<string, string> attrs) {
            var g = coerced as GeometryBase;
            if (g == null) return null;
            var atts = _doc.CreateDefaultAttributes();
            if (!string.IsNullOrEmpty(name))
                atts.Name = name;
            if (layerIndex >= 0) atts.LayerIndex = layerIndex;
            if (attrs != null)
                foreach (var kv in attrs) atts.SetUserString(kv.Key, kv.Value ?? "");
            Guid id = _doc.Objects.Add(g, atts);
            return id == Guid.Empty ? null : id.ToString("D");
        }

        public bool Delete(string id) {
            Guid g;
            // An unparsable id returns false without touching the document.
            return Guid.TryParse(id, out g) && _doc.Objects.Delete(g, true);
        }

        public bool Replace(string id, object coerced) {
            Guid g;
            var geo = coerced as GeometryBase;
            // Fails without a document call when the coerced value is not geometry or the id does
            // not parse.
            return geo != null && Guid.TryParse(id, out g) && _doc.Objects.Replace(g, geo, false);
        }

        /// <summary>
        /// Returns null for an unparsable, missing or deleted id, which Run counts as
        /// ReadbackMissing. The box and layer lookups are guarded separately, so one failing still
        /// returns the row with that field null.
        /// </summary>
        public StagedWrittenObject ReadBack(string id) {
            Guid g;
            if (!Guid.TryParse(id, out g)) return null;
            var o = _doc.Objects.FindId(g);
            if (o == null || o.IsDeleted) return null;
            var row = new StagedWrittenObject { Id = id, Type = o.ObjectType.ToString() };
            try {
                var geo = o.Geometry;
                if (geo != null) {
                    var bb = geo.GetBoundingBox(true);
                    if (bb.IsValid) row.BBox = ToArray(bb);
                }
            } catch { row.BBox = null; }
            try {
                int li = o.Attributes.LayerIndex;
                // The layer index is checked against the table size before indexing, so an
                // out-of-range index gives a null layer instead of an exception.
                var lay = li >= 0 && li < _doc.Layers.Count ? _doc.Layers[li] : null;
                row.Layer = lay == null ? null : lay.FullPath;
            } catch { row.Layer = null; }
            return row;
        }

        /// <summary>
        /// Flattens the box as minX, minY, minZ, maxX, maxY, maxZ, the six-value layout used by
        /// DocBox, BBox and Union.
        /// </summary>
        static double[] ToArray(BoundingBox bb)
            => new[] { bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z };
    }

    /// <summary>Validate-everything-then-commit orchestrator, separated from
    /// doc access by IStagedDocWriter and from the clock by the elapsedMs
    /// delegate.</summary>
    public static class StagedWriteCommitter {
        /// <summary>Validation-phase wall-clock cap.</summary>
        public const int DefaultValidateBudgetMs = 15000;
        /// <summary>Write-phase cap.</summary>
        public const int DefaultCommitBudgetMs = 5000;
        /// <summary>Post-commit readback cap; past it the write result stands
        /// and ReadbackAborted is set.</summary>
        public const int DefaultReadbackBudgetMs = 3000;
        /// <summary>Sessions with up to this many intents are measured; larger
        /// ones are only coerced.</summary>
        public const int MeasureCheckMaxItems = 500;
        /// <summary>Clock check every N items.</summary>
        public const int ClockCheckEvery = 16;
        /// <summary>
        /// These cap only the Ids and Objects lists. Written keeps the full count, and
        /// ObjectsTruncated marks when rows were dropped.
        /// </summary>
        public const int MaxIds = 200;
        public const int MaxObjectRows = 200;
        /// <summary>A bad-geometry run can arrive with thousands of intents;
        /// the list keeps the first MaxRejectRows and RejectedCount stays
        /// exact.</summary>
        public const int MaxRejectRows = 100;

        /// <summary>
        /// A budget of zero or less turns off that phase's clock, but abort is still checked in
        /// every phase. elapsedMs should return increasing milliseconds, since each phase measures
        /// from its own start reading.
        /// </summary>
        public static StagedWriteOutcome Run(
            StagedWriteSession session,
            IStagedDocWriter writer,
            StagedValidationContext ctx,
            int validateBudgetMs,
            int commitBudgetMs,
            int readbackBudgetMs,
            Func<long> elapsedMs,
            Func<bool> abort = null) {

            var res = new StagedWriteOutcome();
            // Without a clock every check sees zero elapsed time, so only abort can stop a phase.
            if (elapsedMs == null) elapsedMs = () => 0L;
            if (session == null || writer == null) {
                res.Code = "staged_commit_failed";
                res.Error = "nothing to commit";
                return res;
            }

            // ---- phase 1: validate everything, write nothing -------------
            long t0 = elapsedMs();
            // Example: budget 15000, t0 = 200, a check at 15300 gives 15100 > 15000, so validation
            // stops.
            Func<bool> valPast = () => (validateBudgetMs > 0 && elapsedMs() - t0 > validateBudgetMs)
                || (abort != null && abort());
            // With 500 intents all are measured. With 501, none are, and they are only coerced and
            // checked.
            bool measure = session.Intents.Count <= MeasureCheckMaxItems;
            res.MeasureChecked = measure;
            res.OverCap = session.OverCap;
            // RejectedCount starts at the over-cap count so it stays exact. The loop adds one
            // over_cap row per call index beyond MaxIntents, but only until MaxRejectRows rows
            // exist.
            res.RejectedCount = session.OverCap;
            for (int k = StagedWriteSession.MaxIntents; k < session.Calls && res.Rejected.Count < MaxRejectRows; k++)
                res.Rejected.Add(new StagedReject { Index = k, Reason = "over_cap" });

            var accepted = new List<Accepted>(session.Intents.Count);
            int n = 0;
            foreach (var it in session.Intents) {
                // Adds and replaces check the clock before every item because they coerce and
                // measure. Deletes check it only when their position n is a multiple of 16, and n
                // counts every intent.
                if ((it.Kind != StagedIntentKind.Delete || (n % ClockCheckEvery) == 0) && valPast()) {
                    res.ValidateMs = elapsedMs() - t0;
                    // ClearAll wipes all rejects and counters, so a budget failure reports nothing
                    // as judged.
                    ClearAll(res);
                    res.Code = "staged_budget";
                    res.Error = "validating the staged objects took longer than " + validateBudgetMs.ToString()
                        + "ms; nothing was written. Stage fewer objects per script call";
                    return res;
                }
                n++;
                string layerPath = null;
                if (!string.IsNullOrEmpty(it.Layer)) {
                    // Only the sanitized path is used afterwards, and any change is counted. Only
                    // adds carry the path into Accepted.
                    layerPath = Cad.CadLayerPath.SanitizePath(it.Layer);
                    if (!string.Equals(layerPath, it.Layer, StringComparison.Ordinal))
                        res.LayersRewritten++;
                }
                switch (it.Kind) {
                case StagedIntentKind.Add: {
                    object coerced;
                    var f = SafeInspect(writer, it.Geometry, measure, out coerced);
                    // Judge returns null for acceptable facts and otherwise a reason string. Null
                    // facts from a throwing inspection are judged too.
                    string why = StagedWriteValidator.Judge(f, ctx);
                    if (why != null) { Reject(res, it, why, f == null ? null : f.TypeName); continue; }
                    // Counts accepted geometry whose Closed is explicitly false, which includes
                    // open meshes and curves. A null Closed is not counted.
                    if (f.Closed == false) res.OpenBreps++;
                    accepted.Add(new Accepted { Intent = it, Coerced = coerced,
                                                LayerPath = layerPath, TypeName = f.TypeName });
                    break;
                }
                case StagedIntentKind.Delete: {
                    string id = ParseId(it.TargetId);
                    if (id == null) { Reject(res, it, "bad_id", null); continue; }
                    if (!SafeExists(writer, id)) { Reject(res, it, "not_found", null); continue; }
                    accepted.Add(new Accepted { Intent = it, TargetId = id });
                    break;
                }
                case StagedIntentKind.Replace: {
                    string id = ParseId(it.TargetId);
                    // The id format is checked before any geometry work, so a bad id is rejected
                    // cheaply. Existence is checked last, after the geometry passes.
                    if (id == null) { Reject(res, it, "bad_id", null); continue; }
                    object coerced;
                    var f = SafeInspect(writer, it.Geometry, measure, out coerced);
                    string why = StagedWriteValidator.Judge(f, ctx);
                    if (why != null) { Reject(res, it, why, f == null ? null : f.TypeName); continue; }
                    if (!SafeExists(writer, id)) { Reject(res, it, "not_found", f.TypeName); continue; }
                    if (f.Closed == false) res.OpenBreps++;
                    accepted.Add(new Accepted { Intent = it, Coerced = coerced,
                                                TargetId = id, TypeName = f.TypeName });
                    break;
                }
                default:
                    // An unknown intent kind is rejected as "invalid" and the loop goes on to the
                    // next intent.
                    Reject(res, it, "invalid", null);
                    break;
                }
            }
            res.ValidateMs = elapsedMs() - t0;
            // A final check catches time spent on the last items and on the deletes that skipped
            // their clock check.
            if (valPast()) {
                ClearAll(res);
                res.Code = "staged_budget";
                res.Error = "validating the staged objects took longer than " + validateBudgetMs.ToString()
                    + "ms; nothing was written. Stage fewer objects per script call";
                return res;
            }
            // The reject rows are kept here so the caller can see why each item failed. The
            // message counts session.Calls, which includes over-cap calls.
            if (accepted.Count == 0) {
                res.Code = "staged_all_rejected";
                res.Error = "none of the "
                    + session.Calls.ToString()
                    + " staged item(s) passed validation; nothing was written. Read data.staged.rejected[] and fix the geometry";
                return res;
            }

            // ---- phase 2: commit -------------------------------------------
            long t1 = elapsedMs();
            // Shares the same abort delegate with the validation and readback phases.
            Func<bool> commitPast = () => (commitBudgetMs > 0 && elapsedMs() - t1 > commitBudgetMs)
                || (abort != null && abort());

            // Layer per distinct accepted path.
            var layerOf = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each distinct path is ensured once before any object is written, so a layer failure
            // stops the run before any object writes.
            foreach (var a in accepted) {
                if (a.LayerPath == null || layerOf.ContainsKey(a.LayerPath)) continue;
                int idx;
                // An exception from layer creation is handled the same as a failure index of -1.
                try { idx = writer.EnsureLayerPath(a.LayerPath, commitPast); }
                catch { idx = -1; }
                if (idx == -2) {
                    res.CommitMs = elapsedMs() - t1;
                    ClearWriteSide(res);
                    res.Code = "staged_budget";
                    res.Error = "creating the target layers took longer than " + commitBudgetMs.ToString()
                        + "ms and was stopped; everything was rolled back. Stage fewer objects per script call";
                    return res;
                }
                if (idx < 0) {
                    res.CommitMs = elapsedMs() - t1;
                    ClearWriteSide(res);
                    res.Code = "staged_commit_failed";
                    res.Error = "the layer \"" + a.LayerPath
                        + "\" could not be created; nothing was left in the document. Use a shorter or simpler layer name";
                    return res;
                }
                layerOf[a.LayerPath] = idx;
            }

            var addedIds = new List<string>(accepted.Count);  // doc-assigned, for the readback
            n = 0;
            foreach (var a in accepted) {
                // The postfix n++ means the first item is always checked, followed by every
                // sixteenth.
                if ((n++ % ClockCheckEvery) == 0 && commitPast()) {
                    res.CommitMs = elapsedMs() - t1;
                    ClearWriteSide(res);
                    res.Code = "staged_budget";
                    res.Error = "writing the staged objects took longer than " + commitBudgetMs.ToString()
                        + "ms and was stopped; everything it had written was rolled back. Stage fewer objects per script call";
                    return res;
                }
                try {
                    switch (a.Intent.Kind) {
                    case StagedIntentKind.Add: {
                        // Adds without a path pass -1, so Add keeps the default layer.
                        int li = a.LayerPath == null ? -1 : layerOf[a.LayerPath];
                        string newId = writer.Add(a.Coerced, li, a.Intent.Name, a.Intent.Attrs);
                        // A refused add becomes a reject row, and the loop moves on to the
                        // remaining items.
                        if (string.IsNullOrEmpty(newId)) { Reject(res, a.Intent, "add_failed", a.TypeName); break; }
                        res.Written++;
                        if (res.Ids.Count < MaxIds) res.Ids.Add(newId);
                        addedIds.Add(newId);
                        break;
                    }
                    case StagedIntentKind.Delete:
                        if (writer.Delete(a.TargetId)) res.Deleted++;
                        else Reject(res, a.Intent, "delete_failed", null);
                        break;
                    case StagedIntentKind.Replace:
                        if (writer.Replace(a.TargetId, a.Coerced)) {
                            res.Replaced++;
                            // Replaced objects are read back along with new ones because their
                            // geometry changed. Deleted ids are not read back.
                            addedIds.Add(a.TargetId);
                        } else Reject(res, a.Intent, "replace_failed", a.TypeName);
                        break;
                    }
                } catch (Exception ex) {
                    res.CommitMs = elapsedMs() - t1;
                    ClearWriteSide(res);
                    res.Code = "staged_commit_failed";
                    res.Error = "writing staged item #"
                        + a.Intent.Index.ToString() + " threw "
                        + ex.GetType().Name + "; everything was rolled back";
                    return res;
                }
            }
            res.CommitMs = elapsedMs() - t1;
            // A last check covers the time spent on the final items written since the previous
            // sampled check.
            if (commitPast()) {
                ClearWriteSide(res);
                res.Code = "staged_budget";
                res.Error = "writing the staged objects took longer than " + commitBudgetMs.ToString()
                    + "ms and was stopped; everything it had written was rolled back. Stage fewer objects per script call";
                return res;
            }
            // Every accepted intent was refused by the document, so the result is reported like
            // the all-rejected case before the commit.
            if (res.Written + res.Deleted + res.Replaced == 0) {
                res.Code = "staged_all_rejected";
                res.Error = "none of the staged item(s) could be applied to the document; nothing was written. Read data.staged.rejected[]";
                return res;
            }

            // ---- phase 3: read back + envelope (READ-ONLY, budgeted) --------
            long t2 = elapsedMs();
            n = 0;
            foreach (var id in addedIds) {
                if ((n++ % ClockCheckEvery) == 0) {
                    if ((readbackBudgetMs > 0 && elapsedMs() - t2 > readbackBudgetMs)
                        || (abort != null && abort())) { res.ReadbackAborted = true; break; }
                }
                StagedWrittenObject row;
                try { row = writer.ReadBack(id); } catch { row = null; }
                if (row == null) { res.ReadbackMissing++; continue; }
                string layer = row.Layer ?? "";
                // TryGetValue leaves prev at 0 for a new layer. Objects with no layer are grouped
                // under the empty string.
                int prev; res.ByLayer.TryGetValue(layer, out prev);
                res.ByLayer[layer] = prev + 1;
                // Grows the running box with each object's box. Rows beyond MaxObjectRows still
                // contribute to the box and the layer counts.
                res.BBox = StagedWriteValidator.Union(res.BBox, row.BBox);
                if (res.Objects.Count < MaxObjectRows) res.Objects.Add(row);
                else res.ObjectsTruncated = true;
            }
            int total = 0;
            foreach (var kv in res.ByLayer) total += kv.Value;
            // The rollup is comparable to committed+replaced ONLY when the walk
            // completed and every new object landed.
            res.CountsReliable = !res.ReadbackAborted && res.ReadbackMissing == 0
                && total == res.Written + res.Replaced;
            return res;
        }

        /// <summary>
        /// RejectedCount always increases, but rows stop at MaxRejectRows. Kind is the lower-cased
        /// enum name, for example "delete".
        /// </summary>
        static void Reject(StagedWriteOutcome res, StagedIntent it, string reason, string type) {
            res.RejectedCount++;
            if (res.Rejected.Count < MaxRejectRows)
                res.Rejected.Add(new StagedReject {
                    Index = it.Index,
                    Kind = it.Kind.ToString().ToLowerInvariant(),
                    Reason = reason, Type = type });
        }

        /// <summary>Pre-commit failures: nothing was written, so the outcome
        /// reports written/ids/byLayer/bbox as zero alongside the failure.</summary>
        static void ClearAll(StagedWriteOutcome res) {
            // Also clears rejects, open counts and layer rewrites, which only make sense for a run
            // that is reported as judged.
            ClearWriteSide(res);
            res.Rejected.Clear();
            res.RejectedCount = 0;
            res.OverCap = 0;
            res.OpenBreps = 0;
            res.LayersRewritten = 0;
        }

        /// <summary>Drop the write-side fields a FAILED commit must report as
        /// nothing.</summary>
        static void ClearWriteSide(StagedWriteOutcome res) {
            // Rejected and RejectedCount are kept, so a failed commit still shows which items
            // failed validation.
            res.Written = 0;
            res.Deleted = 0;
            res.Replaced = 0;
            res.Ids.Clear();
            res.ByLayer.Clear();
            res.BBox = null;
            res.Objects.Clear();
            res.ObjectsTruncated = false;
            res.CountsReliable = false;
            res.ReadbackMissing = 0;
            res.ReadbackAborted = false;
        }

        static StagedGeometryFacts SafeInspect(IStagedDocWriter writer, object geometry,
                                               bool measure, out object coerced) {
            // coerced is reset so a throwing Inspect never leaves a partial value behind. The null
            // facts then reach Judge, which decides how to reject them.
            coerced = null;
            try { return writer.Inspect(geometry, measure, out coerced); }
            catch { coerced = null; return null; }
        }

        static bool SafeExists(IStagedDocWriter writer, string id) {
            try { return writer.Exists(id); } catch { return false; }
        }

        /// <summary>Parses a target GUID and returns it in the 8-4-4-4-12 form
        /// without braces. Null for anything unparsable or the empty GUID.</summary>
        public static string ParseId(string raw) {
            // Whitespace is trimmed, and any format Guid.TryParse accepts, such as a braced one,
            // is normalized to "D". The empty GUID counts as unparsable.
            if (string.IsNullOrEmpty(raw)) return null;
            Guid g;
            if (!Guid.TryParse(raw.Trim(), out g) || g == Guid.Empty) return null;
            return g.ToString("D");
        }

        /// <summary>
        /// Carries an intent that passed validation into the commit phase, along with its coerced
        /// geometry, sanitized layer path, reported type and normalized target id.
        /// </summary>
        sealed class Accepted {
            public StagedIntent Intent;
            public object Coerced;      // null for delete
            public string LayerPath;
            public string TypeName;
            public string TargetId;     // delete/replace
        }
    }

    /// <summary>
    /// One staged call. Index is the number reported in reject rows and errors, Geometry is the raw
    /// value the writer coerces, and TargetId names the object for deletes and replaces.
    /// </summary>
    public sealed class StagedIntent {
        public int Index;
        public StagedIntentKind Kind;
        public object Geometry;
        public string TargetId;
        public string Layer;
        public string Name;
        public Dictionary<string, string> Attrs;
    }

    /// <summary>
    /// Facts handed to the validator. Closed is null where closedness does not apply, and Measure
    /// stays NaN until a measurement succeeds.
    /// </summary>
    public sealed class StagedGeometryFacts {
        public string TypeName;
        public bool Supported;
        public bool IsValid;
        public bool? Closed;
        public bool MeasureChecked;
        public string MeasureKind;
        public bool BBoxValid;
        public double[] BBox;
        public bool ZeroExtentOk;
        public double Measure = double.NaN;
    }

    public sealed class StagedReject {
        public int Index;
        public string Kind;
        public string Reason;
        public string Type;
    }

    public sealed class StagedWrittenObject {
        public string Id;
        public string Type;
        public string Layer;
        public double[] BBox;
    }

    /// <summary>
    /// Document facts shared by every Judge call in a run. The unit scale defaults to 1.0 when it
    /// cannot be read.
    /// </summary>
    public sealed class StagedValidationContext {
        public bool DocBoxValid;
        public double[] DocBox;
        public double MetersPerUnit = 1.0;
    }

    /// <summary>
    /// Result of one Run. Counts reflect only the phases that finished, and the list fields are
    /// created empty so callers never see them null.
    /// </summary>
    public sealed class StagedWriteOutcome {
        public int Written;
        public int Deleted;
        public int Replaced;
        public int RejectedCount;
        public int OverCap;
        public int OpenBreps;
        public bool MeasureChecked;
        public int LayersRewritten;
        public double[] BBox;
        public bool ObjectsTruncated;
        public bool CountsReliable;
        public int ReadbackMissing;
        public bool ReadbackAborted;
        public long ValidateMs;
        public long CommitMs;
        public string Code;
        public string Error;

        /// <summary>
        /// Success means only that no failure code was set. Rejected items and an aborted readback
        /// can still be present.
        /// </summary>
        public bool Ok => Code == null;

        public List<StagedReject> Rejected = new List<StagedReject>();
        public List<string> Ids = new List<string>();
        public Dictionary<string, int> ByLayer = new Dictionary<string, int>(StringComparer.Ordinal);
        public List<StagedWrittenObject> Objects = new List<StagedWrittenObject>();
    }
}
