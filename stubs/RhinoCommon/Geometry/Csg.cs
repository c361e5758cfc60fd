// Stand-in for RhinoCommon (Rhino 8) geometry: polyhedral boolean difference by BSP trees, written for this project's callers.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>Solid difference of closed polyhedra. Faces are cut into convex polygons, each
    /// solid becomes a BSP tree, and the surfaces are clipped against each other.</summary>
    internal static class Csg
    {
        sealed class Poly
        {
            public Point3d[] V;
            public Vector3d N;   // unit plane normal
            public double W;     // plane offset: N . x = W

            public Poly(Point3d[] v, Vector3d n, double w) { V = v; N = n; W = w; }

            public Poly Flipped()
            {
                var v = (Point3d[])V.Clone();
                Array.Reverse(v);
                return new Poly(v, -N, -W);
            }
        }

        const int Coplanar = 0, Front = 1, Back = 2, Spanning = 3;

        sealed class Node
        {
            bool _hasPlane;
            Vector3d _n;
            double _w;
            Node _front, _back;
            List<Poly> _polys = new List<Poly>();

            public void Invert()
            {
                for (int i = 0; i < _polys.Count; i++) _polys[i] = _polys[i].Flipped();
                _n = -_n;
                _w = -_w;
                _front?.Invert();
                _back?.Invert();
                var t = _front; _front = _back; _back = t;
            }

            public List<Poly> ClipPolygons(List<Poly> polys, double eps)
            {
                if (!_hasPlane) return new List<Poly>(polys);
                var front = new List<Poly>();
                var back = new List<Poly>();
                foreach (var p in polys) Split(_n, _w, p, front, back, front, back, eps);
                if (_front != null) front = _front.ClipPolygons(front, eps);
                back = _back != null ? _back.ClipPolygons(back, eps) : new List<Poly>();
                front.AddRange(back);
                return front;
            }

            public void ClipTo(Node bsp, double eps)
            {
                _polys = bsp.ClipPolygons(_polys, eps);
                _front?.ClipTo(bsp, eps);
                _back?.ClipTo(bsp, eps);
            }

            public List<Poly> AllPolygons()
            {
                var all = new List<Poly>();
                var stack = new Stack<Node>();
                stack.Push(this);
                while (stack.Count > 0)
                {
                    var n = stack.Pop();
                    all.AddRange(n._polys);
                    if (n._front != null) stack.Push(n._front);
                    if (n._back != null) stack.Push(n._back);
                }
                return all;
            }

            public void Build(List<Poly> polys, double eps)
            {
                if (polys.Count == 0) return;
                if (!_hasPlane)
                {
                    _hasPlane = true;
                    _n = polys[0].N;
                    _w = polys[0].W;
                }
                var front = new List<Poly>();
                var back = new List<Poly>();
                foreach (var p in polys) Split(_n, _w, p, _polys, _polys, front, back, eps);
                if (front.Count > 0) (_front ??= new Node()).Build(front, eps);
                if (back.Count > 0) (_back ??= new Node()).Build(back, eps);
            }
        }

        static void Split(Vector3d n, double w, Poly poly, List<Poly> coFront, List<Poly> coBack,
            List<Poly> front, List<Poly> back, double eps)
        {
            int type = 0;
            foreach (var p in poly.V)
            {
                double t = n.X * p.X + n.Y * p.Y + n.Z * p.Z - w;
                type |= t < -eps ? Back : t > eps ? Front : Coplanar;
            }
            double[] dist = null;
            int[] cls = null;
            if (type == Spanning)
            {
                dist = new double[poly.V.Length];
                cls = new int[poly.V.Length];
                for (int i = 0; i < poly.V.Length; i++)
                {
                    var p = poly.V[i];
                    dist[i] = n.X * p.X + n.Y * p.Y + n.Z * p.Z - w;
                    cls[i] = dist[i] < -eps ? Back : dist[i] > eps ? Front : Coplanar;
                }
            }
            switch (type)
            {
                case Coplanar:
                    (n * poly.N > 0 ? coFront : coBack).Add(poly);
                    break;
                case Front: front.Add(poly); break;
                case Back: back.Add(poly); break;
                default:
                    var f = new List<Point3d>();
                    var b = new List<Point3d>();
                    int count = poly.V.Length;
                    for (int i = 0; i < count; i++)
                    {
                        int j = (i + 1) % count;
                        int ti = cls[i], tj = cls[j];
                        var vi = poly.V[i];
                        var vj = poly.V[j];
                        if (ti != Back) f.Add(vi);
                        if (ti != Front) b.Add(vi);
                        if ((ti | tj) == Spanning)
                        {
                            double t = dist[i] / (dist[i] - dist[j]);
                            var v = vi + (vj - vi) * t;
                            f.Add(v);
                            b.Add(v);
                        }
                    }
                    if (f.Count >= 3) front.Add(new Poly(f.ToArray(), poly.N, poly.W));
                    if (b.Count >= 3) back.Add(new Poly(b.ToArray(), poly.N, poly.W));
                    break;
            }
        }

        static List<Poly> ToPolys(Brep brep)
        {
            var list = new List<Poly>();
            foreach (var face in brep.Faces)
            {
                var n = face.Normal;
                double w = n * (Vector3d)face.OuterLoop[0];
                if (face.InnerLoops.Count == 0 && IsConvex(face.OuterLoop, n))
                {
                    list.Add(new Poly(face.Outer.ToArray(), n, w));
                    continue;
                }
                foreach (var t in face.Triangles()) list.Add(new Poly(t, n, w));
            }
            return list;
        }

        static bool IsConvex(IReadOnlyList<Point3d> loop, Vector3d n)
        {
            int c = loop.Count;
            for (int i = 0; i < c; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % c]; var d = loop[(i + 2) % c];
                if (Vector3d.CrossProduct(b - a, d - b) * n < 0) return false;
            }
            return true;
        }

        static bool Touch(BoundingBox a, BoundingBox b)
            => a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y
               && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

        /// <summary>a minus each cutter in turn; the connected pieces of the result.</summary>
        internal static List<Brep> Difference(Brep a, List<Brep> cutters)
        {
            var box = a.GetBoundingBox(true);
            var all = box;
            foreach (var c in cutters) all.Union(c.GetBoundingBox(true));
            double scale = Geom.Scale(all);
            double eps = 1e-9 * scale;
            double v0 = Math.Abs(Volumes.Signed(a));

            var polys = ToPolys(a);
            foreach (var c in cutters)
            {
                if (!Touch(box, c.GetBoundingBox(true))) continue;
                var na = new Node();
                na.Build(polys, eps);
                var nb = new Node();
                nb.Build(ToPolys(c), eps);
                na.Invert();
                na.ClipTo(nb, eps);
                nb.ClipTo(na, eps);
                nb.Invert();
                nb.ClipTo(na, eps);
                nb.Invert();
                na.Build(nb.AllPolygons(), eps);
                na.Invert();
                polys = na.AllPolygons();
            }

            // Faces of the result; slivers dropped.
            var soup = new Brep();
            double minArea = 1e-14 * scale * scale;
            foreach (var p in polys)
            {
                var v = new List<Point3d>(p.V.Length);
                foreach (var q in p.V) if (v.Count == 0 || v[v.Count - 1].DistanceTo(q) > eps * 1e-3) v.Add(q);
                if (v.Count > 3 && v[0].DistanceTo(v[v.Count - 1]) <= eps * 1e-3) v.RemoveAt(v.Count - 1);
                if (v.Count < 3 || 0.5 * Geom.Newell(v).Length < minArea) continue;
                soup.Faces.Add(v, null);
            }
            var topo = soup.Topo();
            var pieces = new Brep[topo.ComponentCount];
            for (int f = 0; f < soup.Faces.Count; f++)
            {
                int c = topo.Component[f];
                (pieces[c] ??= new Brep()).Faces.Add(soup.Faces[f].OuterLoop, null);
            }
            var result = new List<Brep>();
            foreach (var p in pieces)
                if (p != null && Math.Abs(Volumes.Signed(p)) > 1e-9 * v0) result.Add(p);
            return result;
        }
    }
}
