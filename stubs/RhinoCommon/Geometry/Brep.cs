// Stand-in for RhinoCommon (Rhino 8) geometry: Brep as planar polygon faces (outer loop + holes), written for this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>A boundary representation made of planar polygon faces. Each face has an outer
    /// loop, counter-clockwise about its normal (outward for solids), and clockwise holes.
    /// Curved primitives become dense polyhedra through points of the exact surface.</summary>
    public class Brep : GeometryBase
    {
        Topology _topology;

        public Brep() { Faces = new BrepFaceList(this); }

        public BrepFaceList Faces { get; }

        public override ObjectType ObjectType => ObjectType.Brep;

        public override bool IsValid
        {
            get
            {
                if (Faces.Count == 0) return false;
                foreach (var f in Faces) if (!f.IsValid) return false;
                return true;
            }
        }

        /// <summary>Closed: every face edge is matched by edges of neighbouring faces running
        /// the other way.</summary>
        public bool IsSolid => Faces.Count > 0 && Topo().Closed;

        internal void Changed() { _topology = null; }

        internal Topology Topo() => _topology ?? (_topology = Topology.Analyze(this));

        /// <summary>
        /// The accurate flag is ignored, and the box is built from outer-loop vertices alone. In
        /// RhinoCommon, passing false may give a looser estimate instead of a tight box.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty;
            foreach (var f in Faces)
                foreach (var p in f.OuterLoop) b.Union(p);
            return b;
        }

        public override bool Transform(Transform xform)
        {
            bool flip = xform.Determinant < 0;
            foreach (var f in Faces) f.TransformLoops(xform, flip);
            Changed();
            return true;
        }

        public override GeometryBase Duplicate() => DuplicateBrep();

        public Brep DuplicateBrep()
        {
            var b = new Brep();
            foreach (var f in Faces) b.Faces.Add(f.OuterLoop, f.InnerLoops);
            return b;
        }

        public double GetArea() => AreaMassProperties.Compute(this)?.Area ?? 0.0;

        public double GetVolume() => VolumeMassProperties.Compute(this)?.Volume ?? 0.0;

        public static Brep CreateFromBox(Box box) => box.ToBrep();

        public static Brep CreateFromBox(BoundingBox box) => box.ToBrep();

        public static Brep CreateFromSphere(Sphere sphere) => sphere.ToBrep();

        public static Brep CreateFromCylinder(Cylinder cylinder, bool capBottom, bool capTop) => cylinder.ToBrep(capBottom, capTop);

        public static Brep CreateFromCone(Cone cone, bool capBottom) => cone.ToBrep(capBottom);

        /// <summary>Planar faces bounded by the closed planar loops. Loops inside another loop
        /// become its holes (a loop inside a hole starts a new face). One brep per face, in the
        /// order of the outer loops; null when no face can be made.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            if (inputLoops == null) return null;
            var loops = new List<List<Point3d>>();
            foreach (var c in inputLoops)
            {
                var l = ClosedLoop(c, tolerance);
                if (l != null) loops.Add(l);
            }
            var regions = PlanarRegions(loops, tolerance);
            if (regions.Count == 0) return null;
            var result = new List<Brep>();
            foreach (var r in regions)
            {
                var b = new Brep();
                b.Faces.Add(Oriented(loops[r.Outer], r.Normal, true), Holes(loops, r));
                result.Add(b);
            }
            return result.ToArray();
        }

        /// <summary>
        /// This overload returns only the first brep, or null. RhinoCommon's single-curve
        /// CreatePlanarBreps returns a Brep array instead.
        /// </summary>
        public static Brep CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            var r = CreatePlanarBreps(new[] { inputLoop }, tolerance);
            return r == null ? null : r[0];
        }

        /// <summary>First brep minus every second brep; each connected piece of each result
        /// comes back as its own brep. Null when an input is not a closed solid.</summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstBreps, IEnumerable<Brep> secondBreps, double tolerance)
        {
            // The tolerance argument is never read in this stub, whereas RhinoCommon uses it for
            // the intersections of the boolean operation.
            if (firstBreps == null || secondBreps == null) return null;
            var cutters = new List<Brep>();
            foreach (var b in secondBreps)
            {
                if (b == null || !b.IsValid || !b.IsSolid) return null;
                cutters.Add(b);
            }
            var result = new List<Brep>();
            foreach (var a in firstBreps)
            {
                if (a == null || !a.IsValid || !a.IsSolid) return null;
                var pieces = Csg.Difference(a, cutters);
                if (pieces == null) return null;
                result.AddRange(pieces);
            }
            return result.ToArray();
        }

        /// <summary>
        /// This overload returns one Brep, and null unless the difference gives exactly one piece.
        /// RhinoCommon's two-brep CreateBooleanDifference returns a Brep array holding every piece.
        /// </summary>
        public static Brep CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            var r = CreateBooleanDifference(new[] { firstBrep }, new[] { secondBrep }, tolerance);
            return r != null && r.Length == 1 ? r[0] : null;
        }

        /// <summary>Adds a face from one loop, dropping repeated points; degenerate loops are skipped.</summary>
        internal void AddFacet(IReadOnlyList<Point3d> loop)
        {
            var pts = new List<Point3d>(loop.Count);
            foreach (var p in loop)
                if (pts.Count == 0 || pts[pts.Count - 1] != p) pts.Add(p);
            while (pts.Count > 1 && pts[0] == pts[pts.Count - 1]) pts.RemoveAt(pts.Count - 1);
            if (pts.Count >= 3 && Geom.Newell(pts).Length > 0) Faces.Add(pts, null);
        }

        /// <summary>Polyhedral surface of revolution: profile (radius, height) pairs in the
        /// plane's radial half plane swept once around its Z axis. Profile points on the axis
        /// (radius 0) are shared by all sectors.</summary>
        internal static Brep Revolve(Plane plane, IList<(double r, double z)> profile, int segments)
        {
            var cos = new double[segments];
            var sin = new double[segments];
            for (int i = 0; i < segments; i++)
            {
                double a = 2 * Math.PI * i / segments;
                cos[i] = Math.Cos(a);
                sin[i] = Math.Sin(a);
            }
            int m = profile.Count;
            var grid = new Point3d[segments, m];
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < m; j++)
                {
                    var (r, z) = profile[j];
                    grid[i, j] = r == 0 ? plane.PointAt(0, 0, z) : plane.PointAt(r * cos[i], r * sin[i], z);
                }
            var brep = new Brep();
            for (int j = 0; j + 1 < m; j++)
                for (int i = 0; i < segments; i++)
                {
                    int k = (i + 1) % segments;
                    brep.AddFacet(new[] { grid[i, j], grid[k, j], grid[k, j + 1], grid[i, j + 1] });
                }
            return brep;
        }

        // ---- planar regions -------------------------------------------------------------

        internal sealed class Region
        {
            public int Outer;
            public List<int> Holes = new List<int>();
            public Vector3d Normal;
        }

        /// <summary>A closed curve as an open vertex loop (closing point dropped); null when
        /// the curve is not closed.</summary>
        internal static List<Point3d> ClosedLoop(Curve c, double tolerance)
        {
            if (c == null || !c.IsValid || !c.IsClosed) return null;
            if (!c.TryGetPolyline(out var pl) || pl == null)
            {
                double tol = tolerance > 0 ? tolerance : 0.001;
                var pc = c.ToPolyline(0, 0, 0.05, 0, 0, tol * 0.1, 0, 0, true);
                if (pc == null || !pc.TryGetPolyline(out pl)) return null;
            }
            var pts = new List<Point3d>();
            foreach (var p in pl)
                if (pts.Count == 0 || pts[pts.Count - 1] != p) pts.Add(p);
            while (pts.Count > 1 && Curve.SamePoint(pts[0], pts[pts.Count - 1])) pts.RemoveAt(pts.Count - 1);
            return pts.Count >= 3 ? pts : null;
        }

        /// <summary>Groups coplanar loops and nests them: a loop inside an even number of
        /// other loops bounds a face, one inside an odd number is a hole of its smallest
        /// container.</summary>
        internal static List<Region> PlanarRegions(List<List<Point3d>> loops, double tolerance)
        {
            double tol = tolerance > 0 ? tolerance : 1e-9;
            int n = loops.Count;
            var unit = new Vector3d[n];
            var area = new double[n];
            var ok = new bool[n];
            for (int i = 0; i < n; i++)
            {
                var nn = Geom.Newell(loops[i]);
                area[i] = 0.5 * nn.Length;
                ok[i] = nn.Unitize();
                unit[i] = nn;
                if (!ok[i]) continue;
                foreach (var p in loops[i])
                    if (Math.Abs((p - loops[i][0]) * nn) > tol) { ok[i] = false; break; }
            }
            // Group by plane; the first loop of a group sets its plane.
            var groups = new List<List<int>>();
            foreach (int i in Range(n))
            {
                if (!ok[i]) continue;
                List<int> home = null;
                foreach (var g in groups)
                {
                    int r = g[0];
                    if (Math.Abs(unit[i] * unit[r]) < 1 - 1e-6) continue;
                    bool onPlane = true;
                    foreach (var p in loops[i])
                        if (Math.Abs((p - loops[r][0]) * unit[r]) > tol) { onPlane = false; break; }
                    if (onPlane) { home = g; break; }
                }
                if (home == null) groups.Add(home = new List<int>());
                home.Add(i);
            }
            var regions = new List<Region>();
            foreach (var g in groups)
            {
                var normal = unit[g[0]];
                var ux = Plane.PerpendicularTo(normal);
                var uy = Vector3d.CrossProduct(normal, ux);
                var o = loops[g[0]][0];
                var flat = new Dictionary<int, List<(double x, double y)>>();
                foreach (int i in g)
                {
                    var f = new List<(double x, double y)>();
                    foreach (var p in loops[i]) { var d = p - o; f.Add((d * ux, d * uy)); }
                    flat[i] = f;
                }
                var depth = new Dictionary<int, int>();
                var parent = new Dictionary<int, int>();
                foreach (int b in g)
                {
                    int d = 0, best = -1;
                    foreach (int a in g)
                    {
                        if (a == b || area[a] <= area[b] || !Inside(flat[a], flat[b], tol)) continue;
                        d++;
                        if (best < 0 || area[a] < area[best]) best = a;
                    }
                    depth[b] = d;
                    parent[b] = best;
                }
                var byOuter = new Dictionary<int, Region>();
                foreach (int i in g)
                    if (depth[i] % 2 == 0) byOuter[i] = new Region { Outer = i, Normal = normal };
                foreach (int i in g)
                    if (depth[i] % 2 == 1 && byOuter.TryGetValue(parent[i], out var reg)) reg.Holes.Add(i);
                foreach (int i in g)
                    if (byOuter.TryGetValue(i, out var reg)) regions.Add(reg);
            }
            regions.Sort((a, b) => a.Outer.CompareTo(b.Outer));
            return regions;
        }

        static IEnumerable<int> Range(int n) { for (int i = 0; i < n; i++) yield return i; }

        /// <summary>Loop b lies inside loop a: no vertex of b outside a and at least one strictly inside.</summary>
        static bool Inside(List<(double x, double y)> a, List<(double x, double y)> b, double tol)
        {
            int inside = 0;
            foreach (var p in b)
            {
                int c = Classify(a, p, tol);
                if (c < 0) return false;
                if (c > 0) inside++;
            }
            return inside > 0;
        }

        /// <summary>1 inside, 0 on the boundary, -1 outside.</summary>
        internal static int Classify(List<(double x, double y)> poly, (double x, double y) p, double tol)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = poly[j];
                var b = poly[i];
                double dx = b.x - a.x, dy = b.y - a.y;
                double len2 = dx * dx + dy * dy;
                double t = len2 > 0 ? ((p.x - a.x) * dx + (p.y - a.y) * dy) / len2 : 0;
                t = Math.Max(0, Math.Min(1, t));
                double ex = a.x + t * dx - p.x, ey = a.y + t * dy - p.y;
                if (ex * ex + ey * ey <= tol * tol) return 0;
                if ((a.y > p.y) != (b.y > p.y) && p.x < a.x + (p.y - a.y) * dx / dy) inside = !inside;
            }
            return inside ? 1 : -1;
        }

        internal static List<Point3d> Oriented(List<Point3d> loop, Vector3d normal, bool counterClockwise)
        {
            var l = new List<Point3d>(loop);
            if ((Geom.Newell(l) * normal > 0) != counterClockwise) l.Reverse();
            return l;
        }

        static List<List<Point3d>> Holes(List<List<Point3d>> loops, Region r)
        {
            var h = new List<List<Point3d>>();
            foreach (int i in r.Holes) h.Add(Oriented(loops[i], r.Normal, false));
            return h;
        }
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep _brep;
        readonly List<BrepFace> _faces = new List<BrepFace>();

        internal BrepFaceList(Brep brep) { _brep = brep; }

        public int Count => _faces.Count;
        public BrepFace this[int index] => _faces[index];

        /// <summary>Adds a planar face. The outer loop runs counter-clockwise about the face
        /// normal, holes clockwise; a repeated closing point is dropped.</summary>
        public BrepFace Add(IEnumerable<Point3d> outerLoop, IEnumerable<IEnumerable<Point3d>> innerLoops)
        {
            var face = new BrepFace(_brep, _faces.Count, Open(outerLoop));
            if (innerLoops != null)
                foreach (var h in innerLoops)
                    if (h != null) face.Inner.Add(Open(h));
            _faces.Add(face);
            _brep.Changed();
            return face;
        }

        static List<Point3d> Open(IEnumerable<Point3d> loop)
        {
            var l = new List<Point3d>(loop);
            if (l.Count > 1 && l[0] == l[l.Count - 1]) l.RemoveAt(l.Count - 1);
            return l;
        }

        public IEnumerator<BrepFace> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _faces.GetEnumerator();
    }

    /// <summary>A planar face of a <see cref="Brep"/>.</summary>
    public class BrepFace
    {
        internal readonly List<Point3d> Outer;
        internal readonly List<List<Point3d>> Inner = new List<List<Point3d>>();

        internal BrepFace(Brep brep, int faceIndex, List<Point3d> outer)
        {
            Brep = brep;
            FaceIndex = faceIndex;
            Outer = outer;
        }

        public Brep Brep { get; }
        public int FaceIndex { get; }

        /// <summary>Outer boundary vertices (not repeated at the end).</summary>
        public IReadOnlyList<Point3d> OuterLoop => Outer;

        /// <summary>Hole boundaries, each clockwise about the normal.</summary>
        public IReadOnlyList<IReadOnlyList<Point3d>> InnerLoops => Inner;

        /// <summary>Unit normal from the outer loop's turning sense.</summary>
        public Vector3d Normal { get { var n = Geom.Newell(Outer); n.Unitize(); return n; } }

        internal bool IsValid
        {
            get
            {
                if (Outer.Count < 3) return false;
                foreach (var p in Outer) if (!p.IsValid) return false;
                foreach (var h in Inner) { if (h.Count < 3) return false; foreach (var p in h) if (!p.IsValid) return false; }
                return Geom.Newell(Outer).Length > 0;
            }
        }

        /// <summary>Vector area: normal times area, holes subtracted.</summary>
        internal Vector3d AreaVector
        {
            get
            {
                var a = Geom.Newell(Outer);
                foreach (var h in Inner) a += Geom.Newell(h);
                return a * 0.5;
            }
        }

        internal void TransformLoops(Transform xform, bool reverse)
        {
            Map(Outer, xform, reverse);
            foreach (var h in Inner) Map(h, xform, reverse);
        }

        static void Map(List<Point3d> loop, Transform xform, bool reverse)
        {
            for (int i = 0; i < loop.Count; i++) loop[i] = xform * loop[i];
            if (reverse) loop.Reverse();
        }

        internal List<Point3d[]> Triangles() => Triangulation.Triangulate(Outer, Inner, Geom.Newell(Outer));

        /// <summary>Prism of this face (holes included) swept along a straight path; with
        /// <paramref name="cap"/> the ends are closed and the result is a solid. Only the
        /// path's start-to-end vector is used; null for a curved path or one lying in the
        /// face's plane.</summary>
        public Brep CreateExtrusion(Curve pathCurve, bool cap)
        {
            if (pathCurve == null || !IsValid) return null;
            var d = pathCurve.PointAtEnd - pathCurve.PointAtStart;
            double len = d.Length;
            if (!(len > 0)) return null;
            var mid = pathCurve.PointAt(pathCurve.Domain.Mid);
            // A path whose midpoint is off the start-to-end line gives null here. RhinoCommon's
            // BrepFace.CreateExtrusion follows a curved path instead.
            if (Vector3d.CrossProduct(mid - pathCurve.PointAtStart, d).Length / len > 1e-9 * len) return null;
            var n = Normal;
            double dn = d * n;
            if (Math.Abs(dn) < 1e-9 * len) return null;
            // Loops counter-clockwise (outer) about the sweep direction.
            bool reverse = dn < 0;
            var loops = new List<List<Point3d>> { new List<Point3d>(Outer) };
            foreach (var h in Inner) loops.Add(new List<Point3d>(h));
            if (reverse) foreach (var l in loops) l.Reverse();
            var tops = new List<List<Point3d>>();
            foreach (var l in loops)
            {
                var t = new List<Point3d>(l.Count);
                foreach (var p in l) t.Add(p + d);
                tops.Add(t);
            }
            var b = new Brep();
            if (cap)
            {
                var bottom = new List<List<Point3d>>();
                foreach (var l in loops) { var r = new List<Point3d>(l); r.Reverse(); bottom.Add(r); }
                b.Faces.Add(bottom[0], bottom.GetRange(1, bottom.Count - 1));
                b.Faces.Add(tops[0], tops.GetRange(1, tops.Count - 1));
            }
            for (int k = 0; k < loops.Count; k++)
            {
                var l = loops[k];
                var t = tops[k];
                for (int i = 0; i < l.Count; i++)
                {
                    int j = (i + 1) % l.Count;
                    b.AddFacet(new[] { l[i], l[j], t[j], t[i] });
                }
            }
            return b;
        }
    }

    /// <summary>Edge matching over a brep's faces: closedness and connected pieces.</summary>
    internal sealed class Topology
    {
        public bool Closed;
        public int[] Component;     // per face
        public int ComponentCount;

        internal static Topology Analyze(Brep brep)
        {
            int nf = brep.Faces.Count;
            var uf = new int[nf];
            for (int i = 0; i < nf; i++) uf[i] = i;
            int Find(int x) { while (uf[x] != x) { uf[x] = uf[uf[x]]; x = uf[x]; } return x; }
            void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) uf[a] = b; }

            var segs = new List<(Point3d a, Point3d b, int f)>();
            for (int f = 0; f < nf; f++)
            {
                var face = brep.Faces[f];
                AddLoop(segs, face.Outer, f);
                foreach (var h in face.Inner) AddLoop(segs, h, f);
            }
            double eps = 1e-9 * Geom.Scale(brep.GetBoundingBox(true));

            // Exact twins first.
            var open = new Dictionary<(Point3d, Point3d), List<int>>();
            var matched = new bool[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                if (open.TryGetValue((s.b, s.a), out var list) && list.Count > 0)
                {
                    int j = list[list.Count - 1];
                    list.RemoveAt(list.Count - 1);
                    matched[i] = matched[j] = true;
                    Union(s.f, segs[j].f);
                    continue;
                }
                if (!open.TryGetValue((s.a, s.b), out var mine)) open[(s.a, s.b)] = mine = new List<int>();
                mine.Add(i);
            }
            // Remaining edges must be covered by collinear edges running the other way
            // (T-junctions, as booleans leave them).
            var rest = new List<int>();
            for (int i = 0; i < segs.Count; i++) if (!matched[i]) rest.Add(i);
            var boxes = new BoundingBox[rest.Count];
            for (int k = 0; k < rest.Count; k++)
            {
                var s = segs[rest[k]];
                var bb = new BoundingBox(new[] { s.a, s.b });
                bb.Inflate(eps);
                boxes[k] = bb;
            }
            bool closed = true;
            for (int k = 0; k < rest.Count; k++)
            {
                var s = segs[rest[k]];
                var dir = s.b - s.a;
                double len = dir.Length;
                var u = dir / len;
                double cover = 0;
                for (int m = 0; m < rest.Count; m++)
                {
                    if (m == k || !Overlap(boxes[k], boxes[m])) continue;
                    var t = segs[rest[m]];
                    if ((t.b - t.a) * u >= 0) continue;
                    if (Vector3d.CrossProduct(t.a - s.a, u).Length > eps || Vector3d.CrossProduct(t.b - s.a, u).Length > eps) continue;
                    double p0 = (t.a - s.a) * u, p1 = (t.b - s.a) * u;
                    double lo = Math.Max(0, Math.Min(p0, p1)), hi = Math.Min(len, Math.Max(p0, p1));
                    if (hi - lo <= eps) continue;
                    cover += hi - lo;
                    Union(s.f, t.f);
                }
                if (len - cover > 1e-7 * len + eps) closed = false;
            }
            var topo = new Topology { Closed = closed, Component = new int[nf] };
            var ids = new Dictionary<int, int>();
            for (int f = 0; f < nf; f++)
            {
                int r = Find(f);
                if (!ids.TryGetValue(r, out int id)) ids[r] = id = ids.Count;
                topo.Component[f] = id;
            }
            topo.ComponentCount = ids.Count;
            return topo;
        }

        static void AddLoop(List<(Point3d, Point3d, int)> segs, List<Point3d> loop, int f)
        {
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                if (a != b) segs.Add((a, b, f));
            }
        }

        static bool Overlap(BoundingBox a, BoundingBox b)
            => a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y
               && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;
    }
}
