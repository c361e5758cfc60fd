/*
 * Turns block placements into extruded solid specs. Run walks the instances in order, and Match
 * picks the first class whose layer, size and name-pattern filters all pass. The class's mode then
 * decides whether the footprint comes from a prepared definition outline or from a box. Prepare
 * reduces a definition's closed rings to one outer ring plus holes and caches the result, success
 * or failure, per call under the raw block name. FromOutline and FromBox map local coordinates
 * through the instance's affine matrix via Transform, and Finish adds bounds, perimeter, footprint
 * area and tag. Helpers charge the shared Work and RegexCalls counters against the option limits,
 * and any overrun makes Run return through Refuse.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RhinoAIRender.Agent.Cad
{
    // Catalogue blocks → extruded solid specs. Each instance is matched against
    // the block classes (name patterns, layers, size range); the class gives
    // base z, height and layer. The footprint comes from the definition outline
    // (outline mode) or from a box, with honest skip/fallback counters.
    // Core without Rhino/Grasshopper.
    // Ground block outline polylines → closed 2d polygons: a curve
    // masquerading as a block, or a ring ≈ nothing.
    public static class CadBlockSolids
    {
        /// <summary>
        /// Run compares class modes only against ModeOutline, ordinally; any other mode value,
        /// including ModeBox, takes the box path.
        /// </summary>
        public const string ModeBox = "box";
        public const string ModeOutline = "outline";
        /// <summary>
        /// Length cap for the cleaned instance name that Match tests the patterns against; the
        /// definition lookup and the tag still start from the raw name.
        /// </summary>
        public const int MaxNameChars = 24;
        public const int MaxTagSegmentChars = 24;

        // All inputs are untrusted; every budget (instances, solids, work,
        // regex calls, rings/vertices per definition, abort) is checked.
        // Budget abort → BudgetExceeded + 0 solids.
        public static CadBlockSolidResult Run(
            IList<CadBlockInstanceRecord> instances,
            IDictionary<string, CadBlockDefinition> definitions,
            CadBlockSolidOptions opt)
        {
            // A null options object falls back to a default CadBlockSolidOptions, so every budget
            // and the class list come from its defaults.
            if (opt == null)
            {
                opt = new CadBlockSolidOptions();
            }
            var res = new CadBlockSolidResult();
            // Null or empty input returns a fresh result with no solids and BudgetExceeded left
            // false.
            if (instances == null || instances.Count == 0)
            {
                return res;
            }
            // Checked before any work is charged, so an oversized list is refused without touching
            // a single instance.
            if (instances.Count > opt.MaxInstances)
            {
                return Refuse(res, "instances");
            }
            // Outlines are instance-INDEPENDENT — prepared once per raw name.
            var cache = new Dictionary<string, PreparedOutline>(StringComparer.Ordinal);
            // (i & 255) == 0 holds for i = 0, 256, 512 and so on, so Abort is also polled before
            // the very first instance.
            for (int i = 0; i < instances.Count; i++)
            {
                // Cooperative abort every 256 instances + per-instance work.
                if (opt.Abort != null && (i & 255) == 0 && opt.Abort())
                {
                    return Refuse(res, "aborted");
                }
                // Each instance costs one work unit even if it is skipped a few lines later.
                res.Work++;
                if (res.Work > opt.MaxWork)
                {
                    return Refuse(res, "work");
                }
                var b = instances[i];
                // Null or unnamed instances are skipped without counting toward InstancesIn or
                // Unmatched.
                if (b == null || string.IsNullOrEmpty(b.Name))
                {
                    continue;
                }
                // Anonymous dimension block — never a candidate.
                if (CadDigestBuilder.IsAnonymousDimensionBlock(b.Name))
                {
                    continue;
                }
                res.InstancesIn++;
                // A name that cleans to nothing can match no class, so it is counted as unmatched
                // rather than tested.
                string name = CadDigestBuilder.Clean(b.Name, MaxNameChars);
                if (name.Length == 0)
                {
                    res.Unmatched++;
                    continue;
                }
                // Match also returns null on a budget overrun, so the budget flag must be checked
                // before the null test, or an overrun would be counted as unmatched.
                var cls = Match(name, b, opt, res);
                if (res.BudgetExceeded)
                {
                    return Refuse(res, res.BudgetReason);
                }
                if (cls == null)
                {
                    res.Unmatched++;
                    continue;
                }
                res.Matched++;
                // Runs before the footprint is built: with MaxSolids = 2, the third matched
                // instance refuses the whole run and clears the first two, even if it would have
                // turned out degenerate.
                if (res.Solids.Solids.Count >= opt.MaxSolids)
                {
                    return Refuse(res, "solids");
                }
                CadBlockDefinition def = null;
                // Definitions are keyed by the raw block name, not the cleaned one.
                if (definitions != null && b.Name != null)
                {
                    definitions.TryGetValue(b.Name, out def);
                }
                CadSolidSpec spec = null;
                bool outlined = false;
                string outlineFail = null;
                // An outline class that fails to produce an outline does not skip the instance; it
                // falls through to the box path below with outlineFail recording why.
                if (string.Equals(cls.Mode, ModeOutline, StringComparison.Ordinal))
                {
                    // On a cache hit the stored failure reason comes back through outlineFail
                    // without scanning the definition again.
                    PreparedOutline po = Prepare(cache, def, b.Name, opt, res, out outlineFail);
                    if (res.BudgetExceeded)
                    {
                        return Refuse(res, res.BudgetReason);
                    }
                    if (po != null)
                    {
                        spec = FromOutline(po, b, cls, res, opt);
                        if (res.BudgetExceeded)
                        {
                            return Refuse(res, res.BudgetReason);
                        }
                        if (spec != null)
                        {
                            outlined = true;
                        }
                        else
                        {
                            // The outline was prepared, but this placement could not map it,
                            // because of a non-finite matrix entry or zero area after mapping (for
                            // example, a scale of 0 on one axis).
                            outlineFail = "degenerate_ring";
                        }
                    }
                }
                // Box path for box classes and for outline classes whose outline was unusable.
                if (spec == null)
                {
                    spec = FromBox(b, def, cls, res);
                }
                // Only instances for which both the outline and the box path yielded nothing count
                // as degenerate.
                if (spec == null)
                {
                    res.Degenerate++;
                    continue;
                }
                res.Solids.Solids.Add(spec);
                if (outlined)
                {
                    res.OutlineSolids++;
                }
                else if (string.Equals(cls.Mode, ModeOutline, StringComparison.Ordinal))
                {
                    res.OutlineFallback++;
                    // A box solid built for an outline class counts as OutlineFallback, not
                    // BoxSolids, and its reason string is tallied.
                    Note(res.FallbackReasons, outlineFail ?? "no_definition");
                }
                else
                {
                    res.BoxSolids++;
                }
                // Note ignores empty keys, so classes with a null or empty name produce solids but
                // get no ByClass tally.
                Note(res.ByClass, cls.Name ?? "");
            }
            return res;
        }

        /// <summary>
        /// Cache entry for one definition: either a usable outer ring with holes, or a marker with
        /// only Failure set, so later instances of a failed block reuse the reason.
        /// </summary>
        private sealed class PreparedOutline
        {
            public double[] X;
            public double[] Y;
            public List<double[][]> Holes = new List<double[][]>();
            /// <summary>
            /// Sum of vertices over all accepted rings, including rings later ignored. FromOutline
            /// charges it as work on every placement.
            /// </summary>
            public int Vertices;
            public string Failure; // null = usable
        }

        /// <summary>
        /// Classes are tried in list order and the first one passing every filter wins. Cheap layer
        /// and size checks come before the patterns, so regex calls are spent only on classes that
        /// survive them. Each non-null class costs one work unit.
        /// </summary>
        private static CadBlockClass Match(
            string name, CadBlockInstanceRecord b, CadBlockSolidOptions opt, CadBlockSolidResult res)
        {
            // Size bounds are compared against absolute extents, so a negative SizeX still matches
            // by magnitude.
            double sx = Math.Abs(b.SizeX), sy = Math.Abs(b.SizeY);
            foreach (var c in opt.Classes)
            {
                if (c == null)
                {
                    continue;
                }
                res.Work++;
                if (res.Work > opt.MaxWork)
                {
                    res.BudgetExceeded = true;
                    res.BudgetReason = "work";
                    return null;
                }
                if (c.Layers != null && c.Layers.Count > 0)
                {
                    // With a non-empty layer filter, an instance with no layer never passes.
                    if (b.Layer == null || !c.Layers.Contains(b.Layer))
                    {
                        continue; // layer filter not met → class skipped
                    }
                }
                // A negative bound disables that side. The !(a >= b) form also rejects a NaN size
                // whenever a bound is active. MinW/MaxW test SizeX and MinH/MaxH test SizeY.
                // Example: MinW = 0.5, MaxW = -1, sx = 0.3 skips the class.
                if (c.MinW >= 0 && !(sx >= c.MinW)) continue;
                if (c.MaxW >= 0 && !(sx <= c.MaxW)) continue;
                if (c.MinH >= 0 && !(sy >= c.MinH)) continue;
                if (c.MaxH >= 0 && !(sy <= c.MaxH)) continue;
                // Null or empty pattern lists accept any name; otherwise one match among the
                // patterns suffices, and each IsMatch counts as one regex call.
                if (c.Patterns != null && c.Patterns.Count > 0)
                {
                    bool any = false;
                    foreach (var p in c.Patterns)
                    {
                        res.RegexCalls++;
                        if (res.RegexCalls > opt.MaxRegexCalls)
                        {
                            res.BudgetExceeded = true;
                            res.BudgetReason = "regex_calls";
                            return null;
                        }
                        if (p.IsMatch(name))
                        {
                            any = true;
                            break;
                        }
                    }
                    if (!any)
                    {
                        continue;
                    }
                }
                return c;
            }
            return null;
        }

        private static CadSolidSpec FromBox(
            CadBlockInstanceRecord b, CadBlockDefinition def, CadBlockClass cls, CadBlockSolidResult res)
        {
            // Exact when the definition gives a complete box AND the placement's
            // linear part is non-degenerate (determinant non-zero). The matrix is
            // applied as-is — no decomposition into angle+scale, so mirror, axis
            // swap and shear stay correct.
            if (def != null && def.HasBox && def.BoxComplete
                && Finite(def.MinX) && Finite(def.MinY) && Finite(def.MaxX) && Finite(def.MaxY)
                && def.MaxX > def.MinX && def.MaxY > def.MinY)
            {
                // Determinant of the 2×2 linear part, the factor by which the placement scales
                // area. A mirror with M00 = -1, M11 = 1 gives det = -1 and is accepted.
                double det = b.M00 * b.M11 - b.M01 * b.M10;
                if (!Finite(det) || Math.Abs(det) <= 1e-12)
                {
                    return null; // degenerate placement → honest skip
                }
                // Local box corners in the order (min,min), (max,min), (max,max), (min,max). A
                // mirror reverses the winding after mapping, which is harmless because areas are
                // taken as absolute values.
                double[] bx = new[] { def.MinX, def.MaxX, def.MaxX, def.MinX };
                double[] by = new[] { def.MinY, def.MinY, def.MaxY, def.MaxY };
                if (!Transform(bx, by, b, out var wx, out var wy)
                    || !(Math.Abs(CadGeometry2d.SignedArea(wx, wy)) > 1e-12))
                {
                    return null;
                }
                return Finish(wx, wy, null, cls, b);
            }
            // Fallback — CadBlockInstanceRecord.SizeX/Y are ALREADY world
            // AABB extents, NOT the local box — a rectangle of the world size
            // is used here, not "local_size × transform".
            if (!Finite(b.MinX) || !Finite(b.MinY) || !Finite(b.SizeX) || !Finite(b.SizeY))
            {
                return null;
            }
            double w = b.SizeX;
            double d = b.SizeY;
            // Unlike Match, sizes are not made absolute here: a negative or tiny extent (at most
            // 1e-9) yields no solid.
            if (!(w > 1e-9) || !(d > 1e-9))
            {
                return null;
            }
            double x0 = b.MinX, y0 = b.MinY, x1 = b.MinX + w, y1 = b.MinY + d;
            var spec = Finish(
                new[] { x0, x1, x1, x0 },
                new[] { y0, y0, y1, y1 },
                null, cls, b);
            if (spec != null)
            {
                // A sub-tally: these specs are also counted by Run as BoxSolids or
                // OutlineFallback.
                res.BoxFromWorldAabb++;
            }
            return spec;
        }

        private static PreparedOutline Prepare(
            Dictionary<string, PreparedOutline> cache, CadBlockDefinition def, string rawName,
            CadBlockSolidOptions opt, CadBlockSolidResult res, out string why)
        {
            why = null;
            // Every instance of the same raw name gets the same prepared object. Transform always
            // writes new arrays, so specs never hold the cached ones.
            if (cache.TryGetValue(rawName, out var cached))
            {
                if (cached != null && cached.Failure != null)
                {
                    why = cached.Failure;
                    return null;
                }
                return cached;
            }
            if (def == null)
            {
                // A dictionary cap hit is reported apart from
                // "this block has no entry".
                string none = opt.DefinitionCapHit ? "definition_cap" : "no_definition";
                cache[rawName] = Fail(none);
                why = none;
                return null;
            }
            if (def.Truncated)
            {
                cache[rawName] = Fail("truncated");
                why = "truncated";
                return null;
            }
            var rings = new List<double[][]>(); // {x,y} per polygon
            long verts = 0;
            int ringsSeen = 0;
            foreach (var o in def.Outlines)
            {
                res.Work++;
                if (res.Work > opt.MaxWork)
                {
                    res.BudgetExceeded = true;
                    res.BudgetReason = "work";
                    return null;
                }
                // Open curves, missing coordinate arrays and rings of fewer than 4 vertices are
                // skipped and do not count toward MaxDefRings.
                if (o == null || !o.Closed || o.X == null || o.Y == null || o.X.Length < 4)
                {
                    continue; // curve / open / empty
                }
                // Too many rings or vertices fails the whole definition with the same "truncated"
                // reason as the definition's own Truncated flag.
                if (++ringsSeen > opt.MaxDefRings)
                {
                    cache[rawName] = Fail("truncated");
                    why = "truncated";
                    return null;
                }
                verts += o.X.Length;
                if (verts > opt.MaxDefVertices)
                {
                    cache[rawName] = Fail("truncated");
                    why = "truncated";
                    return null;
                }
                // Together with the unit charged per outline above, each kept ring costs 1 + its
                // vertex count in work.
                res.Work += o.X.Length; // per-vertex work
                if (res.Work > opt.MaxWork)
                {
                    res.BudgetExceeded = true;
                    res.BudgetReason = "work";
                    return null;
                }
                rings.Add(new[] { o.X, o.Y });
            }
            if (rings.Count == 0)
            {
                cache[rawName] = Fail("no_closed_ring");
                why = "no_closed_ring";
                return null;
            }
            // Outer: max |area|, deterministic tiebreak by ring key.
            double[][] outer = null;
            double best = -1;
            foreach (var r in rings)
            {
                double ar = Math.Abs(CadGeometry2d.SignedArea(r[0], r[1]));
                if (ar > best || (ar == best && outer != null
                    && CadGeometry2d.RingKeyOf(r[0], r[1]).CompareTo(CadGeometry2d.RingKeyOf(outer[0], outer[1])) < 0))
                {
                    best = ar;
                    outer = r;
                }
            }
            // Fails when every ring has zero or near-zero area, or when the areas are not
            // comparable numbers, so no outer ring was picked.
            if (outer == null || !(best > 1e-12))
            {
                cache[rawName] = Fail("degenerate_ring");
                why = "degenerate_ring";
                return null;
            }
            var po = new PreparedOutline { X = outer[0], Y = outer[1], Vertices = (int)verts };
            foreach (var r in rings)
            {
                if (ReferenceEquals(r, outer))
                {
                    continue;
                }
                // An inner ring whose first vertex lies inside the outer = a hole;
                // a ring OUTSIDE the outer is not a reliable hole → ignored
                // (counted in diagnostics). Structure = ONE outer polygon (2D).
                res.Work += outer[0].Length;
                if (res.Work > opt.MaxWork)
                {
                    res.BudgetExceeded = true;
                    res.BudgetReason = "work";
                    return null;
                }
                if (opt.Abort != null && opt.Abort())
                {
                    res.BudgetExceeded = true;
                    res.BudgetReason = "aborted";
                    return null;
                }
                // Only the ring's first vertex is tested against the outer ring.
                if (CadGeometry2d.PointInPolygon(r[0][0], r[1][0], outer[0], outer[1]))
                {
                    po.Holes.Add(r);
                }
                else
                {
                    res.RingsIgnored++;
                }
            }
            // Counted once per prepared definition, not once per instance that uses it.
            res.RingsAsHoles += po.Holes.Count;
            res.DefinitionsPrepared++;
            cache[rawName] = po;
            return po;
        }

        private static PreparedOutline Fail(string reason)
        {
            return new PreparedOutline { Failure = reason };
        }

        private static CadSolidSpec FromOutline(
            PreparedOutline po, CadBlockInstanceRecord b, CadBlockClass cls,
            CadBlockSolidResult res, CadBlockSolidOptions opt)
        {
            // Charged for every placement, including cache hits, because each placement transforms
            // the outline anew.
            res.Work += po.Vertices; // per-transformed-vertex work
            if (res.Work > opt.MaxWork)
            {
                res.BudgetExceeded = true;
                res.BudgetReason = "work";
                return null;
            }
            // A failing outer ring rejects the whole spec, while a failing hole is only dropped
            // and the solid is kept.
            if (!Transform(po.X, po.Y, b, out var ox, out var oy)
                || !(Math.Abs(CadGeometry2d.SignedArea(ox, oy)) > 1e-12))
            {
                return null;
            }
            List<double[][]> holes = null;
            if (po.Holes.Count > 0)
            {
                holes = new List<double[][]>(po.Holes.Count);
                foreach (var h in po.Holes)
                {
                    if (Transform(h[0], h[1], b, out double[] hx, out double[] hy)
                        && Math.Abs(CadGeometry2d.SignedArea(hx, hy)) > 1e-12)
                    {
                        holes.Add(new[] { hx, hy });
                    }
                }
            }
            return Finish(ox, oy, holes, cls, b);
        }

        // Affine: [x',y'] = [M00 M01; M10 M11]·[x;y] + [X,Y]; any non-finite
        // value fails; out-length = in-length.
        private static bool Transform(double[] x, double[] y, CadBlockInstanceRecord b,
            out double[] ox, out double[] oy)
        {
            ox = oy = null;
            // Fewer than 3 vertices or mismatched X/Y lengths fail before any matrix entry is
            // read.
            if (x == null || y == null || x.Length < 3 || y.Length != x.Length)
            {
                return false;
            }
            // The instance's X and Y act as the translation.
            double m00 = b.M00, m01 = b.M01, m10 = b.M10, m11 = b.M11, tx = b.X, ty = b.Y;
            if (!Finite(m00) || !Finite(m01) || !Finite(m10) || !Finite(m11)
                || !Finite(tx) || !Finite(ty))
            {
                return false;
            }
            var rx = new double[x.Length];
            var ry = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                if (!Finite(x[i]) || !Finite(y[i]))
                {
                    return false;
                }
                // Example: M00 = 0, M01 = -1, M10 = 1, M11 = 0 (a quarter turn) with translation
                // (10, 0) maps local (1, 0) to (10, 1).
                rx[i] = m00 * x[i] + m01 * y[i] + tx;
                ry[i] = m10 * x[i] + m11 * y[i] + ty;
            }
            ox = rx;
            oy = ry;
            return true;
        }

        private static CadSolidSpec Finish(double[] xs, double[] ys, List<double[][]> holes,
            CadBlockClass cls, CadBlockInstanceRecord b)
        {
            // Needs at least one vertex; callers pass Transform output of at least 3 vertices or
            // 4-corner rectangles.
            double minx = xs[0], maxx = xs[0], miny = ys[0], maxy = ys[0];
            for (int i = 1; i < xs.Length; i++)
            {
                if (xs[i] < minx) minx = xs[i];
                if (xs[i] > maxx) maxx = xs[i];
                if (ys[i] < miny) miny = ys[i];
                if (ys[i] > maxy) maxy = ys[i];
            }
            // The modulo adds the closing edge from the last vertex back to the first; holes are
            // not included. Example: a 2×3 rectangle gives a perimeter of 10.
            double per = 0;
            for (int i = 0; i < xs.Length; i++)
            {
                int j = (i + 1) % xs.Length;
                per += CadGeometry2d.Dist(xs[i], ys[i], xs[j], ys[j]);
            }
            var spec = new CadSolidSpec
            {
                OuterX = xs,
                OuterY = ys,
                Z0 = cls.BaseZ,
                Height = cls.Height,
                Cap = true,
                Tag = MakeTag(cls.Name, b.Name),
                LayerLeaf = cls.Layer,
                Perimeter = per,
                MinX = minx, MinY = miny, MaxX = maxx, MaxY = maxy,
            };
            // Footprint is the outer |area| minus each hole's |area|: a 10×10 outer ring with one
            // 2×2 hole gives 96.
            double fp = Math.Abs(CadGeometry2d.SignedArea(xs, ys));
            if (holes != null)
            {
                foreach (var h in holes)
                {
                    spec.Holes.Add(h);
                    fp -= Math.Abs(CadGeometry2d.SignedArea(h[0], h[1]));
                }
            }
            spec.FootprintArea = fp;
            return spec;
        }

        // Stable, bounded tag; ':' inside a segment becomes '_'.
        public static string MakeTag(string className, string blockName)
        {
            // Because ':' is replaced inside segments, a tag always has exactly two ':'
            // separators. Example: if Clean leaves them unchanged, ("Door", "D:1") becomes
            // "blk:Door:D_1".
            return "blk:" + TagSegment(className) + ":" + TagSegment(blockName);
        }

        private static string TagSegment(string raw)
        {
            string s = CadDigestBuilder.Clean(raw, MaxTagSegmentChars);
            if (s.Length == 0)
            {
                // Names that clean to nothing become "_", so no segment is empty.
                return "_";
            }
            return s.Replace(':', '_');
        }

        /// <summary>
        /// Increments the count for key, starting from 0 when it is absent; null or empty keys are
        /// ignored.
        /// </summary>
        private static void Note(Dictionary<string, int> map, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            map.TryGetValue(key, out int v);
            map[key] = v + 1;
        }

        private static bool Finite(double v)
        {
            // True only for ordinary numbers: NaN and both infinities are rejected.
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        // Budget → 0 solids + reason; counters and maps cleared.
        private static CadBlockSolidResult Refuse(CadBlockSolidResult res, string reason)
        {
            // Marks the same result object, so callers can return it directly. Work, RegexCalls
            // and the reason keep their values, while solids and the other counters and maps are
            // reset.
            res.BudgetExceeded = true;
            res.BudgetReason = string.IsNullOrEmpty(reason) ? "budget" : reason;
            res.Solids.Solids.Clear();
            res.InstancesIn = res.Matched = res.Unmatched = 0;
            res.BoxSolids = res.OutlineSolids = res.OutlineFallback = res.Degenerate = 0;
            res.RingsAsHoles = res.RingsIgnored = res.DefinitionsPrepared = res.BoxFromWorldAabb = 0;
            res.ByClass.Clear();
            res.FallbackReasons.Clear();
            return res;
        }
    }
}
