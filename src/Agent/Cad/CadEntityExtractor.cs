using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Geometry harvest half of the CAD pipeline: turns a Rhino model (or a
    /// layer-filtered subset of it) into the framework-free
    /// <see cref="CadEntities"/> the topology reasoner consumes. Per-entity
    /// reads are isolated so that one malformed object does not abort the
    /// whole scan; budget trips are reported as typed reasons.
    /// </summary>
    public static class CadEntityExtractor
    {
        public sealed class Options
        {
            /// <summary>When set, only curves whose full layer path is in this set are kept.</summary>
            public HashSet<string> LayerFilter = null;

            /// <summary>
            /// Expand block instances into their definition curves. Expanded curves carry
            /// FromBlock = true; children on the default layer take the instance's layer.
            /// </summary>
            public bool ExpandBlocks = false;

            /// <summary>Collect curves only: text, dimensions and other objects are not
            /// recorded, and block instances only when block definitions are collected.</summary>
            public bool CurvesOnly = false;

            /// <summary>Keep ONE definition envelope/outline set per distinct
            /// block definition — capped. Independent of ExpandBlocks.</summary>
            public bool CollectBlockDefinitions = false;

            /// <summary>When true, hatch boundary curves are added to the curve set,
            /// flagged FromHatch.</summary>
            public bool IncludeHatchBoundaries = false;

            /// <summary>Main caps — scanned count. Exceeding aborts the whole snapshot.</summary>
            public int MaxCurves = 400_000;
            /// <summary>0 disables. Snapshot(): stop copying after this wall-clock budget.</summary>
            public int MaxSnapshotMs = 2000;
            /// <summary>Per-curve polyline point ceiling: a curve exceeding it trips the
            /// `curve_points` budget.</summary>
            public int MaxPointsPerCurve = 20_000;
            /// <summary>Running ceiling over the whole discretized set.</summary>
            public int MaxTotalPoints = 8_000_000;
            /// <summary>Discretize() wall-clock stop. Checked per curve and
            /// per definition outline: a slow conversion degrades to a typed
            /// `discretize_deadline` budget.</summary>
            public int MaxDiscretizeMs = 30_000;

            /// <summary>Cancellation hook: checked alongside the wall-clock budgets;
            /// true aborts the snapshot/discretize with a typed budget reason.</summary>
            public Func<bool> Abort = null;

            /// <summary>Polyline conversion tolerance.</summary>
            public double Tolerance = 0.5;

            /// <summary>Skip anonymous dimension blocks when expanding block instances.</summary>
            public bool SkipAnonymousDimensionBlocks = true;
        }

        /// <summary>Block-expansion depth ceiling.</summary>
        public const int MaxBlockDepth = 8;

        /// <summary>Definition-harvest hard caps. Distinct definitions are
        /// harvested once per snapshot; every drop past a cap is recorded.</summary>
        public const int MaxDefinitions = 2000;
        public const int MaxDefinitionRings = 200;
        public const int MaxDefinitionObjects = 5_000;
        public const int MaxDefinitionDepth = 4;

        private sealed class ExpandFrame
        {
            public InstanceDefinition Definition;
            public Transform Xform;
            public string Layer;
            public int Depth;
            public List<Guid> Path;
        }

        /// <summary>
        /// Sequential, time-budgeted Rhino-object copy: records layers, duplicates visible
        /// curves, records block instances, hatches, text and dimensions, and optionally
        /// harvests/expands block definitions. Budget failures become typed reasons.
        /// Does not mutate the document; the caller disposes the result.
        /// </summary>
        public static CadRawSnapshot Snapshot(RhinoDoc doc, ICollection<Guid> ids, Options opt)
        {
            if (doc is null) throw new ArgumentNullException(nameof(doc));
            opt = opt ?? new Options();
            var snap = new CadRawSnapshot
            {
                DocUnits = doc.ModelUnitSystem.ToString(),
                ModelAbsoluteTolerance = Math.Max(doc.ModelAbsoluteTolerance, 1e-6),
            };
            var sw = Stopwatch.StartNew();

            foreach (var lyr in doc.Layers)
            {
                if (lyr is null || lyr.IsDeleted) continue;
                var full = lyr.FullPath;
                // Layers are recorded by full path, falling back to the bare name when the path is
                // empty, so they match the names from LayerNameOf.
                snap.Layers.Add(new CadLayerRecord { Name = string.IsNullOrEmpty(full) ? lyr.Name : full, Visible = lyr.IsVisible });
            }

            foreach (var ro in DocObjectEnumeration.ListVisible(doc))
            {
                if (ro is null) continue;
                // A null ids collection means every visible object is scanned; otherwise only the
                // listed ids are kept.
                if (ids != null && !ids.Contains(ro.Id)) continue;
                // The budget is checked before the object is counted, so the object that trips it
                // is not included in TotalObjects. Once tripped, BudgetExceeded makes every later
                // check return true at once.
                if (SnapshotOver(snap, sw, opt)) break;
                snap.TotalObjects++;
                string layerName = LayerNameOf(doc, ro.Attributes.LayerIndex);
                var geo = ro.Geometry;
                if (geo is null) continue;

                if (geo is Curve crv)
                {
                    if (Wanted(opt, layerName)) AddRawCurve(snap, crv, layerName, fromBlock: false, null, opt);
                    continue;
                }

                if (ro is InstanceObject inst)
                {
                    NoteXref(snap, inst);
                    // With CurvesOnly, instances are still recorded when definitions are
                    // collected, so every harvested definition has at least one placement on
                    // record.
                    if (!opt.CurvesOnly || opt.CollectBlockDefinitions) AddBlockInstance(snap, inst, layerName);
                    if (opt.CollectBlockDefinitions) HarvestDefinition(snap, inst.InstanceDefinition, sw, opt);
                    if (opt.ExpandBlocks) ExpandInstance(snap, inst.InstanceDefinition, inst.InstanceXform, layerName, doc, opt, 0, sw);
                    continue;
                }

                // Hatch: record solidity; boundary curves only when requested.
                if (geo is Hatch hatch)
                {
                    snap.HatchCount++;
                    snap.Hatches.Add(new CadHatchRecord { Layer = layerName, Solid = IsSolidHatch(doc, hatch) });
                    if (opt.IncludeHatchBoundaries && Wanted(opt, layerName)) AddHatchBoundaries(snap, hatch, layerName, opt);
                    continue;
                }

                // In curves-only mode, text, dimensions and everything else are only counted,
                // never recorded.
                if (opt.CurvesOnly) { snap.OtherCount++; continue; }

                // Text entities: kept for room-name association and counting,
                // but never treated as geometry.
                if (geo is TextEntity txt)
                {
                    AddText(snap, txt, layerName);
                    continue;
                }

                // Dimension: record only the numeric measurement and its plain text.
                if (geo is Dimension dim)
                {
                    string dimText = null;
                    // PlainText can throw on some dimension kinds, so the text stays null and the
                    // numeric value is still kept.
                    try { dimText = dim.PlainText; } catch { }
                    snap.Dimensions.Add(new CadDimensionRecord { Numeric = SafeNumeric(dim), Text = dimText });
                    continue;
                }

                snap.OtherCount++;
            }
            snap.SnapshotMs = sw.ElapsedMilliseconds;
            return snap;
        }

        private static bool SnapshotOver(CadRawSnapshot snap, Stopwatch sw, Options opt)
        {
            if (snap.BudgetExceeded) return true;
            string reason = null;
            // Reached through the object loop, the count can only equal the cap, because
            // AddRawCurve refuses to add past it and sets the same reason itself.
            if (snap.Curves.Count > opt.MaxCurves) reason = "curves";
            else if (opt.MaxSnapshotMs > 0 && sw.ElapsedMilliseconds > opt.MaxSnapshotMs) reason = "snapshot_deadline";
            else if (opt.Abort != null && opt.Abort()) reason = "snapshot_deadline";
            if (reason == null) return false;
            snap.BudgetExceeded = true;
            snap.BudgetReason = reason;
            return true;
        }

        /// <summary>
        /// Budgeted half of the split — works over the copied clones with no RhinoDoc in
        /// scope: every curve is flattened to X/Y point arrays, and block-definition
        /// outlines are converted into closed polylines. A budget trip returns the
        /// records gathered so far with a typed reason.
        /// </summary>
        public static CadEntities Discretize(CadRawSnapshot snap, Options opt)
        {
            if (snap is null) throw new ArgumentNullException(nameof(snap));
            opt = opt ?? new Options();
            var ent = new CadEntities
            {
                DocUnits = snap.DocUnits,
                TotalObjects = snap.TotalObjects,
                HatchCount = snap.HatchCount,
                OtherCount = snap.OtherCount,
                XrefDefinitions = snap.XrefDefinitions.Count,
                BudgetExceeded = snap.BudgetExceeded,
                BudgetReason = snap.BudgetReason,
            };
            // Analysis records (no discretization) carry over regardless of the
            // budget outcome.
            ent.Hatches.AddRange(snap.Hatches);
            ent.Warnings.AddRange(snap.Warnings);
            ent.Layers.AddRange(snap.Layers);
            ent.Texts.AddRange(snap.Texts);
            ent.Blocks.AddRange(snap.Blocks);
            ent.Dimensions.AddRange(snap.Dimensions);
            // A snapshot that already hit its budget yields no curves and no block definitions,
            // only the analysis records copied above.
            if (ent.BudgetExceeded) return ent;
            var tsw = Stopwatch.StartNew();
            long totalPts = 0;
            foreach (var raw in snap.Curves)
            {
                // All three budgets are checked before each curve. The point total may overshoot
                // MaxTotalPoints by at most one curve's vertices; for example, with 7,999,990
                // points already kept, a 20,000-point curve is still added.
                if (opt.MaxDiscretizeMs > 0 && tsw.ElapsedMilliseconds > opt.MaxDiscretizeMs) { ent.BudgetExceeded = true; ent.BudgetReason = "discretize_deadline"; return ent; }
                if (opt.Abort != null && opt.Abort()) { ent.BudgetExceeded = true; ent.BudgetReason = "discretize_deadline"; return ent; }
                if (totalPts > opt.MaxTotalPoints) { ent.BudgetExceeded = true; ent.BudgetReason = "points"; return ent; }
                if (raw is null || raw.Geometry is null) continue;

                var poly = ToPointArrays(raw.Geometry, opt.Tolerance, opt.MaxPointsPerCurve, out var budgetReason);
                // A single oversized curve ends the whole discretize pass. The curves gathered
                // before it are still returned.
                if (budgetReason != null) { ent.BudgetExceeded = true; ent.BudgetReason = budgetReason; return ent; }
                if (poly is null) continue;
                poly.Layer = raw.Layer;
                poly.FromBlock = raw.FromBlock;
                poly.FromHatch = raw.FromHatch;
                totalPts += poly.X.Length; ent.Curves.Add(poly);
            }

            foreach (var pair in snap.BlockDefs)
            {
                var def = pair.Value;
                var st = def.State;
                var outlines = new List<CadPolyline>();
                foreach (var crv in def.Outlines)
                {
                    // Outline failures do not fail the entity set. They are recorded on the
                    // definition state, and the definition is still emitted with whatever outlines
                    // converted.
                    if (opt.Abort != null && opt.Abort())
                    {
                        st.OutlineMissed("discretize_aborted");
                        break;
                    }
                    if (opt.MaxDiscretizeMs > 0
                        && tsw.ElapsedMilliseconds > opt.MaxDiscretizeMs)
                    {
                        st.OutlineMissed("discretize_deadline");
                        break;
                    }
                    if (crv is null) { st.OutlineMissed("curve_copy_failed"); continue; }

                    var conv = ToPointArrays(crv, opt.Tolerance, opt.MaxPointsPerCurve, out var budget);
                    if (budget != null || conv is null)
                    {
                        st.OutlineMissed(budget ?? "curve_discretize_failed");
                        continue;
                    }
                    // Only closed curves are harvested as outlines, so the flag is forced in case
                    // polyline conversion left a tiny gap.
                    conv.Closed = true;
                    outlines.Add(conv);
                }
                var bd = new CadBlockDefinition
                {
                    Name = def.Name,
                    MinX = def.MinX, MinY = def.MinY, MaxX = def.MaxX, MaxY = def.MaxY,
                    HasBox = def.HasBox, BoxComplete = st.BoxComplete,
                    Depth = def.Depth, Truncated = st.Truncated, TruncateReason = st.Reason,
                };
                foreach (var o in outlines)
                {
                    bd.Vertices += o.X.Length;
                    bd.Outlines.Add(o);
                }
                outlines.Clear();
                // Definitions are keyed by name, so a later definition with the same name replaces
                // the earlier one.
                ent.BlockDefinitions[def.Name] = bd;
            }
            // Carry the capped-harvest truth into the entity set.
            ent.BlockDefinitionCapHit = snap.DefinitionCapHit;
            ent.BlockDefinitionCapSkips = snap.DefinitionCapSkips;
            return ent;
        }

        /// <summary>
        /// Single-thread wrapper: Snapshot followed by Discretize; the snapshot is
        /// disposed afterwards.
        /// </summary>
        public static CadEntities Extract(RhinoDoc doc, ICollection<Guid> ids, Options opt)
        {
            using (var snap = Snapshot(doc, ids, opt))
                return Discretize(snap, opt);
        }

        /// <summary>
        /// Flattens a curve into X/Y point arrays, retaining every polyline vertex.
        /// </summary>
        private static CadPolyline ToPointArrays(Curve crv, double tol, int maxPoints, out string budgetReason)
        {
            budgetReason = null;
            double curveLen = 0.0;
            try { curveLen = crv.GetLength(); }
            catch { }
            // The negated comparison also rejects a NaN length, and a length left at 0 after
            // GetLength threw.
            if (!(curveLen > 0)) return null;

            // Use the curve's own polyline first; convert only when it is not one.
            Polyline pl = null;
            try
            {
                // A curve that already is a polyline keeps its exact vertices. Only other curves
                // go through tolerance-based conversion.
                if (!crv.TryGetPolyline(out pl) || pl is null || pl.Count < 2)
                {
                    var p = crv.ToPolyline(0, 0, 0.1, 0.0, 0.0, tol, tol, 0.0, true);
                    if (p != null) p.TryGetPolyline(out pl);
                }
            }
            catch { }
            if (pl is null || pl.Count < 2) return null;
            // An over-limit curve returns null together with a reason. Callers use the reason to
            // tell a budget trip apart from an unusable curve.
            if (maxPoints > 0 && pl.Count > maxPoints) { budgetReason = "curve_points"; return null; }
            int n = pl.Count;
            var xs = new double[n];
            var ys = new double[n];
            // Z is dropped: the output is a plan view in the XY plane.
            for (int i = 0; i < n; i++) { xs[i] = pl[i].X; ys[i] = pl[i].Y; }
            return new CadPolyline { X = xs, Y = ys, Closed = crv.IsClosed, Length = curveLen };
        }

        /// <summary>Dimension numeric value, swallowing exceptions from unusual dimension/leader types.</summary>
        private static double SafeNumeric(Dimension dim)
        {
            try { return dim.NumericValue; }
            catch { return 0.0; }
        }

        private static bool Wanted(Options opt, string layerName)
            => opt.LayerFilter == null || (layerName != null && opt.LayerFilter.Contains(layerName));

        private static string LayerNameOf(RhinoDoc doc, int index)
        {
            try
            {
                var lyr = doc.Layers[index];
                if (lyr is null) return "";
                var full = lyr.FullPath;
                return string.IsNullOrEmpty(full) ? lyr.Name : full;
            }
            catch { return ""; }
        }

        /// <summary>True when a block child's layer is empty or its leaf name is the
        /// default layer "0" (full path ending "::0"); such children take the
        /// enclosing instance's layer.</summary>
        public static bool InheritsInstanceLayer(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return true;
            // For example, "Walls::0" and "0" give the leaf "0", while "Walls::10" gives "10" and
            // keeps its own layer.
            int sep = fullPath.LastIndexOf("::", StringComparison.Ordinal);
            string leaf = sep < 0 ? fullPath : fullPath.Substring(sep + 2);
            return string.Equals(leaf, "0", StringComparison.Ordinal);
        }

        private static void AddText(CadRawSnapshot snap, TextEntity txt, string layer)
        {
            string s = null;
            try { s = txt.PlainText; } catch { }
            if (string.IsNullOrEmpty(s)) return;
            double h = 0.0;
            try { h = txt.TextHeight; } catch { }
            Point3d o = txt.Plane.Origin;
            snap.Texts.Add(new CadTextRecord { Text = s, Height = h, X = o.X, Y = o.Y, Layer = layer });
        }

        /// <summary>
        /// Best-effort XREF marker: an instance whose definition is not static
        /// (embedded or linked content) is recorded as a reference.
        /// </summary>
        private static void NoteXref(CadRawSnapshot snap, InstanceObject inst)
        {
            try
            {
                var def = inst.InstanceDefinition;
                if (def is null) return;
                if (def.UpdateType != InstanceDefinitionUpdateType.Static)
                    snap.XrefDefinitions.Add(def.Id);
            }
            catch { }
        }

        private static bool IsSolidHatch(RhinoDoc doc, Hatch h)
        {
            try
            {
                var pat = doc.HatchPatterns[h.PatternIndex];
                if (pat is null) return false;
                return pat.FillType == HatchPatternFillType.Solid
                    || string.Equals(pat.Name, "Solid", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Explode a hatch into its boundary curves and add copies of them
        /// to the raw snapshot, flagged FromHatch. The exploded curves are disposed
        /// here; failures add no boundary curves.</summary>
        private static void AddHatchBoundaries(CadRawSnapshot snap, Hatch h, string layer, Options opt)
        {
            Curve[] loops;
            try
            {
                loops = h.Get3dCurves(true);
            }
            catch
            {
                return;
            }
            if (loops == null) return;
            foreach (var lp in loops)
            {
                if (lp is null) continue;
                AddRawCurve(snap, lp, layer, fromBlock: false, null, opt, fromHatch: true);
                // The exploded boundary curves belong to this method. AddRawCurve keeps its own
                // duplicate, so the originals are released here.
                try { lp.Dispose(); } catch { }
            }
        }

        private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>
        /// Work item of the iterative definition harvest: nested definitions are
        /// descended with the composed transform, under hard depth/object/ring caps.
        /// Every drop is recorded on the definition's harvest state.
        /// </summary>
        private struct DefFrame
        {
            public InstanceDefinition Definition;
            public Transform Xform;
            public int Depth;
            public List<Guid> Path;
        }

        private static void HarvestDefinition(CadRawSnapshot snap, InstanceDefinition def, Stopwatch sw, Options opt)
        {
            if (def is null) return;
            string name; try { name = def.Name; } catch { return; }
            if (string.IsNullOrEmpty(name)) return;
            // Definitions are deduplicated by Id. Any failure to read the Id skips the harvest, so
            // a definition is never half-registered.
            try { if (snap.HarvestedDefs.Contains(def.Id)) return; } catch { return; }
            // The cap is checked before registering, so at most MaxDefinitions definitions are
            // harvested. Every later one is counted as a skip.
            if (snap.BlockDefs.Count >= MaxDefinitions) { snap.NoteDefinitionCap(); return; }
            try { snap.HarvestedDefs.Add(def.Id); } catch { return; }

            var raw = new CadRawBlockDefinition { Name = name };
            // The record is stored before the walk, so a walk cut short still leaves a definition
            // flagged with its miss reasons.
            snap.BlockDefs[name] = raw;
            var stack = new Stack<DefFrame>();
            stack.Push(new DefFrame { Definition = def, Xform = Transform.Identity, Depth = 0, Path = new List<Guid> { def.Id } });
            // The object count spans all nested frames of this one definition. Exceeding it
            // returns with the remaining stack unvisited.
            int seen = 0;
            while (stack.Count > 0)
            {
                if (SnapshotOver(snap, sw, opt)) { raw.State.BoundsMissed("snapshot_budget"); break; }
                var f = stack.Pop();
                if (f.Depth > raw.Depth) raw.Depth = f.Depth;
                RhinoObject[] objs;
                try { objs = f.Definition.GetObjects(); }
                catch { raw.State.BoundsMissed("members_unreadable"); continue; }
                if (objs is null) { raw.State.BoundsMissed("members_unreadable"); continue; }

                foreach (var o in objs)
                {
                    if (++seen > MaxDefinitionObjects)
                    { raw.State.BoundsMissed("definition_objects"); return; }
                    // The snapshot budget is rechecked only every 256 objects, to keep the clock
                    // and abort calls off the per-object path.
                    if ((seen & 255) == 0 && SnapshotOver(snap, sw, opt))
                    { raw.State.BoundsMissed("snapshot_budget"); return; }
                    if (o is null) continue;
                    var go = o.Geometry;
                    if (go is null) { raw.State.BoundsMissed("geometry_unreadable"); continue; }

                    if (o is InstanceObject nested)
                    {
                        InstanceDefinition nd = null;
                        try { nd = nested.InstanceDefinition; } catch { }
                        if (nd is null) { raw.State.BoundsMissed("members_unreadable"); continue; }
                        // The top definition is depth 0, so members are taken down to nesting
                        // depth MaxDefinitionDepth (4).
                        if (f.Depth + 1 > MaxDefinitionDepth)
                        { raw.State.BoundsMissed("definition_depth"); continue; }
                        // Path holds only the ancestors of this branch. The same definition placed
                        // twice side by side is fine; a definition nested inside itself is not.
                        if (f.Path.Contains(nd.Id))
                        { raw.State.BoundsMissed("definition_cycle"); continue; }
                        var path = new List<Guid>(f.Path) { nd.Id };
                        stack.Push(new DefFrame
                        {
                            Definition = nd,
                            Xform = f.Xform * nested.InstanceXform,
                            Depth = f.Depth + 1,
                            Path = path,
                        });
                        continue;
                    }

                    // Bounds are taken in the composed transform, so nested members widen the top
                    // definition's box at their real placement.
                    try { raw.Note(go.GetBoundingBox(f.Xform)); }
                    catch { raw.State.BoundsMissed("bounds_unreadable"); }
                    if (go is Curve rc && rc.IsClosed)
                    {
                        if (raw.Outlines.Count >= MaxDefinitionRings)
                            raw.State.OutlineMissed("definition_rings");
                        else
                            try
                            {
                                var c = rc.DuplicateCurve();
                                if (c is null) { raw.State.OutlineMissed("curve_copy_failed"); continue; }
                                // The identity transform is skipped to avoid needless work on the
                                // copy.
                                if (!f.Xform.Equals(Transform.Identity)) c.Transform(f.Xform);
                                raw.Outlines.Add(c);
                            }
                            catch { raw.State.OutlineMissed("curve_copy_failed"); }
                    }
                }
            }
        }

        /// <summary>Record one block instance's placement: translation, rotation,
        /// mirroring (from the determinant sign), column scales, the linear matrix
        /// components, world bounds and user strings.</summary>
        private static void AddBlockInstance(CadRawSnapshot snap, InstanceObject inst, string layer)
        {
            var x = new CadBlockInstanceRecord { Layer = layer };
            try { x.Name = inst.InstanceDefinition is null ? null : inst.InstanceDefinition.Name; }
            catch { }
            Transform xf = inst.InstanceXform;
            // The translation column gives the insertion point.
            x.X = xf.M03; x.Y = xf.M13;
            double m00 = xf.M00, m10 = xf.M10, m01 = xf.M01, m11 = xf.M11;
            if (Finite(m00) && Finite(m10))
            {
                // Rotation in degrees [0, 360) from the first column; none for a zero column.
                if (m00 != 0 || m10 != 0)
                {
                    // For example, m00 = 0 and m10 = 1 give 90 degrees. A zero first column has no
                    // direction, so Rotation is left unset.
                    double deg = Math.Atan2(m10, m00) * 180.0 / Math.PI;
                    if (deg < 0) deg += 360.0;
                    // Adding 360 to a tiny negative angle can round up to exactly 360, so it is
                    // folded back to 0.
                    if (deg >= 360.0) deg -= 360.0;
                    x.Rotation = deg;
                }
            }
            if (Finite(m00) && Finite(m10) && Finite(m01) && Finite(m11))
            {
                double det = m00 * m11 - m10 * m01;
                // A singular matrix leaves Mirrored at its default. A negative determinant means
                // one axis is flipped.
                if (det != 0) x.Mirrored = det < 0;
                // Column lengths = the full linear component incl. shear.
                x.ScaleX = Math.Sqrt(m00 * m00 + m10 * m10);
                x.ScaleY = Math.Sqrt(m01 * m01 + m11 * m11);
                x.M00 = m00; x.M10 = m10; x.M01 = m01; x.M11 = m11;
            }
            try
            {
                BoundingBox wb = inst.Geometry.GetBoundingBox(accurate: true);
                if (wb.IsValid)
                {
                    x.MinX = wb.Min.X; x.MinY = wb.Min.Y;
                    x.SizeX = wb.Max.X - wb.Min.X; x.SizeY = wb.Max.Y - wb.Min.Y;
                }
            }
            catch { }
            try
            {
                var ua = inst.Attributes.GetUserStrings();
                // Attributes stays null when the instance has no user strings.
                if (ua != null && ua.Count > 0)
                {
                    x.Attributes = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (string k in ua.AllKeys)
                        if (k != null) x.Attributes[k] = ua[k];
                }
            }
            catch { }
            snap.Blocks.Add(x);
        }

        /// <summary>
        /// Expand instance definitions ITERATIVELY: an explicit work stack with a
        /// per-path cycle set and a hard depth ceiling. Cycles and too-deep
        /// definitions are noted on the snapshot instead of being expanded.
        /// </summary>
        private static void ExpandInstance(CadRawSnapshot snap, InstanceDefinition def, Transform xform, string instanceLayer, RhinoDoc doc, Options opt, int depth, Stopwatch sw)
        {
            if (def is null) return;
            var stack = new Stack<ExpandFrame>();
            stack.Push(new ExpandFrame { Definition = def, Xform = xform, Layer = instanceLayer, Depth = depth, Path = new List<Guid>() });
            while (stack.Count > 0)
            {
                if (SnapshotOver(snap, sw, opt)) break;
                var f = stack.Pop();
                var d = f.Definition;
                if (d is null) continue;
                // Anonymous dimension-display blocks are annotation; never expand them.
                if (opt.SkipAnonymousDimensionBlocks && CadDigestBuilder.IsAnonymousDimensionBlock(SafeDefName(d))) continue;
                Guid defId;
                try { defId = d.Id; } catch { continue; }
                if (f.Path.Contains(defId)) { snap.NoteBlockCycle(SafeDefName(d)); continue; }
                // Depth starts at the caller's value (0 from Snapshot), so nesting levels 0 to 7
                // are expanded. Deeper definitions are reported with their member count.
                if (f.Depth >= MaxBlockDepth) { snap.NoteBlockTooDeep(SafeDefName(d), CountMembers(d)); continue; }
                RhinoObject[] objs;
                try { objs = d.GetObjects(); } catch { continue; }
                if (objs is null) continue;
                // Each child branch gets its own copy of the path, so sibling branches do not see
                // each other's definitions as cycles.
                var childPath = new List<Guid>(f.Path.Count + 1) { };
                foreach (var g in f.Path) childPath.Add(g);
                childPath.Add(defId);

                foreach (var obj in objs)
                {
                    if (obj is null) continue;
                    if (SnapshotOver(snap, sw, opt)) break;
                    string layer = LayerNameOf(doc, obj.Attributes.LayerIndex);
                    // The layer is resolved before nested instances are pushed, so default-layer
                    // children of nested blocks inherit the nearest real layer down the chain.
                    if (InheritsInstanceLayer(layer)) layer = f.Layer; // block-child inherited sentinel ("...::0")
                    if (obj is InstanceObject nested)
                    {
                        stack.Push(new ExpandFrame { Definition = nested.InstanceDefinition, Xform = f.Xform * nested.InstanceXform, Layer = layer, Depth = f.Depth + 1, Path = childPath });
                        continue;
                    }
                    // The layer filter is applied after inheritance, so a block on a wanted layer
                    // keeps its default-layer children.
                    if (obj.Geometry is Curve crv && Wanted(opt, layer))
                        AddRawCurve(snap, crv, layer, fromBlock: true, xform: f.Xform, opt);
                }
            }
        }

        private static string SafeDefName(InstanceDefinition d)
        { try { return d.Name ?? "?"; } catch { return "?"; } }

        private static int CountMembers(InstanceDefinition d)
        { try { var o = d.GetObjects(); return o == null ? 0 : o.Length; } catch { return 0; } }

        /// <summary>
        /// Copy one source curve into the raw snapshot: duplicate + optional affine transform
        /// into model space, capped by opt.MaxCurves. Polyline flattening happens later, in
        /// Discretize(). Once the scanned-curve cap is reached the snapshot is flagged with the
        /// `curves` budget. `fromBlock` marks curves that originate from a block INSTANCE rather
        /// than direct model geometry.
        /// </summary>
        private static void AddRawCurve(CadRawSnapshot snap, Curve crv, string layer, bool fromBlock, Transform? xform, Options opt, bool fromHatch = false)
        {
            // At the cap, the curve is dropped and the snapshot is flagged, which stops the object
            // loop at its next check.
            if (snap.Curves.Count >= opt.MaxCurves)
            {
                snap.BudgetExceeded = true;
                snap.BudgetReason = "curves";
                return;
            }
            Curve clone = null;
            try
            {
                clone = crv.DuplicateCurve();
                if (clone == null) return;
                if (xform.HasValue) clone.Transform(xform.Value);
                snap.Curves.Add(new CadRawCurve { Geometry = clone, Layer = layer, FromBlock = fromBlock, FromHatch = fromHatch });
                // Nulling the local stops the finally block from disposing a curve the snapshot
                // now owns. Any failure before this point disposes the clone instead.
                clone = null;  // ownership transferred to the snapshot
            }
            catch { }
            finally { if (clone != null) { try { clone.Dispose(); } catch { } } }
        }
    }
}

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// An arc found on a drawing layer: center, radius, sweep, its end points
    /// and the layer.
    /// </summary>
    public sealed class CadArcEvidence
    {
        public double Cx, Cy, R, SweepRad;
        public double X0, Y0, X1, Y1;   // arc end points
        /// <summary>
        /// The chord is the straight distance between the arc's two end points.
        /// </summary>
        public double Chord => CadGeometry2d.Dist(X0, Y0, X1, Y1);
        public string Layer;
    }

    /// <summary>
    /// An axis-aligned block box: name, bounds, center and layer.
    /// </summary>
    public sealed class CadBoxEvidence
    {
        public string Name;
        public double MinX, MinY, MaxX, MaxY;
        public double Cx => (MinX + MaxX) / 2.0;
        public double Cy => (MinY + MaxY) / 2.0;
        public string Layer;
    }

    /// <summary>
    /// The evidence harvest: arcs and boxes found, scan counters and budget state.
    /// </summary>
    public sealed class CadEvidenceSet
    {
        public List<CadArcEvidence> Arcs = new List<CadArcEvidence>();
        public List<CadBoxEvidence> Boxes = new List<CadBoxEvidence>();
        public int CurvesSeen;
        public int BlocksSeen;
        public bool BudgetExceeded;
        public string BudgetReason;
        /// <summary>
        /// Counters and budget state are ignored here: a set is empty when no arc or box was found.
        /// </summary>
        public bool IsEmpty => Arcs.Count == 0 && Boxes.Count == 0;
    }

    /// <summary>
    /// Bounded evidence-harvest parameters.
    /// </summary>
    public sealed class CadEvidenceOptions
    {
        /// <summary>
        /// The radius window and the origin are in model units.
        /// </summary>
        public double MinRadius = 400;
        public double MaxRadius = 1500;
        public HashSet<string> Layers = null;
        public bool IncludeBlocks = false;
        public double OriginX = 0;
        public double OriginY = 0;
        public int MaxArcs = 5_000;
        public int MaxBoxes = 5_000;
        public int MaxScan = 200_000;
        public Func<bool> Abort = null;
    }
}
