// Stand-in for RhinoCommon (Rhino 8) geometry: planar polygon triangulation (ear clipping with holes), written for this project's callers.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    internal static class Triangulation
    {
        /// <summary>Triangles of a planar face: the outer loop counter-clockwise about
        /// <paramref name="normal"/>, holes clockwise. Triangles keep the outer loop's turning
        /// sense. Convex faces without holes are fanned.</summary>
        internal static List<Point3d[]> Triangulate(IReadOnlyList<Point3d> outer, IReadOnlyList<IReadOnlyList<Point3d>> holes, Vector3d normal)
        {
            var result = new List<Point3d[]>();
            if (outer == null || outer.Count < 3) return result;
            var n = normal;
            if (!n.Unitize()) return result;
            var ux = Plane.PerpendicularTo(n);
            var uy = Vector3d.CrossProduct(n, ux);
            var o = outer[0];

            var pts = new List<Point3d>();
            var xy = new List<(double x, double y)>();
            List<int> Project(IReadOnlyList<Point3d> loop, bool wantCcw)
            {
                var idx = new List<int>();
                foreach (var p in loop)
                {
                    if (idx.Count > 0 && pts[idx[idx.Count - 1]] == p) continue;
                    var d = p - o;
                    pts.Add(p);
                    xy.Add((d * ux, d * uy));
                    idx.Add(pts.Count - 1);
                }
                if (idx.Count > 1 && pts[idx[0]] == pts[idx[idx.Count - 1]]) idx.RemoveAt(idx.Count - 1);
                if ((SignedArea(xy, idx) > 0) != wantCcw) idx.Reverse();
                return idx;
            }

            var ring = Project(outer, true);
            if (ring.Count < 3) return result;
            bool hasHoles = false;
            var holeRings = new List<List<int>>();
            if (holes != null)
                foreach (var h in holes)
                {
                    if (h == null || h.Count < 3) continue;
                    var hr = Project(h, false);
                    if (hr.Count >= 3) { holeRings.Add(hr); hasHoles = true; }
                }

            if (!hasHoles && IsConvex(xy, ring))
            {
                for (int i = 1; i + 1 < ring.Count; i++)
                    result.Add(new[] { pts[ring[0]], pts[ring[i]], pts[ring[i + 1]] });
                return result;
            }

            // Bridge holes into the outer ring, rightmost hole first.
            holeRings.Sort((a, b) => MaxX(xy, b).CompareTo(MaxX(xy, a)));
            foreach (var h in holeRings) ring = Bridge(xy, ring, h);

            foreach (var t in EarClip(xy, ring))
                result.Add(new[] { pts[t.a], pts[t.b], pts[t.c] });
            return result;
        }

        static double SignedArea(List<(double x, double y)> xy, List<int> idx)
        {
            double a = 0;
            for (int i = 0; i < idx.Count; i++)
            {
                var p = xy[idx[i]];
                var q = xy[idx[(i + 1) % idx.Count]];
                a += p.x * q.y - q.x * p.y;
            }
            return 0.5 * a;
        }

        static double Cross((double x, double y) a, (double x, double y) b, (double x, double y) c)
            => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        static bool IsConvex(List<(double x, double y)> xy, List<int> ring)
        {
            for (int i = 0; i < ring.Count; i++)
                if (Cross(xy[ring[i]], xy[ring[(i + 1) % ring.Count]], xy[ring[(i + 2) % ring.Count]]) < 0) return false;
            return true;
        }

        static double MaxX(List<(double x, double y)> xy, List<int> ring)
        {
            double m = double.MinValue;
            foreach (var i in ring) m = Math.Max(m, xy[i].x);
            return m;
        }

        /// <summary>Joins a hole to the ring through a mutually visible vertex pair.</summary>
        static List<int> Bridge(List<(double x, double y)> xy, List<int> ring, List<int> hole)
        {
            int hm = 0;
            for (int i = 1; i < hole.Count; i++) if (xy[hole[i]].x > xy[hole[hm]].x) hm = i;
            var m = xy[hole[hm]];
            // Nearest crossing of the ray from m towards +x with a ring edge.
            double bestX = double.MaxValue;
            int bestEdge = -1;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = xy[ring[i]];
                var b = xy[ring[(i + 1) % ring.Count]];
                if (a.y == b.y) continue;
                if (!((a.y <= m.y && b.y >= m.y) || (b.y <= m.y && a.y >= m.y))) continue;
                double x = a.x + (m.y - a.y) * (b.x - a.x) / (b.y - a.y);
                if (x < m.x || x >= bestX) continue;
                bestX = x;
                bestEdge = i;
            }
            int pick;
            if (bestEdge < 0)
            {
                // No crossing found (degenerate input): use the closest ring vertex.
                pick = 0;
                double bd = double.MaxValue;
                for (int i = 0; i < ring.Count; i++)
                {
                    var p = xy[ring[i]];
                    double d = (p.x - m.x) * (p.x - m.x) + (p.y - m.y) * (p.y - m.y);
                    if (d < bd) { bd = d; pick = i; }
                }
            }
            else
            {
                int ia = bestEdge, ib = (bestEdge + 1) % ring.Count;
                if (xy[ring[ia]].y == m.y) pick = ia;
                else if (xy[ring[ib]].y == m.y) pick = ib;
                else pick = Visible(xy, ring, m, bestX, xy[ring[ia]].x > xy[ring[ib]].x ? ia : ib);
            }
            var merged = new List<int>(ring.Count + hole.Count + 2);
            for (int i = 0; i <= pick; i++) merged.Add(ring[i]);
            for (int k = 0; k <= hole.Count; k++) merged.Add(hole[(hm + k) % hole.Count]);
            merged.Add(ring[pick]);
            for (int i = pick + 1; i < ring.Count; i++) merged.Add(ring[i]);
            return merged;
        }

        static int Visible(List<(double x, double y)> xy, List<int> ring, (double x, double y) m, double crossX, int pick)
        {
            var ip = (crossX, m.y);
            var pp = xy[ring[pick]];
            // A reflex ring vertex inside the triangle (m, crossing, pick) blocks the view;
            // take the one making the smallest angle with the ray.
            double bestAngle = double.MaxValue, bestDist = double.MaxValue;
            int best = pick;
            for (int i = 0; i < ring.Count; i++)
            {
                if (i == pick) continue;
                var r = xy[ring[i]];
                if (r.x < m.x) continue;
                if (!Reflex(xy, ring, i)) continue;
                if (!InTriangle(m, ip, pp, r)) continue;
                double ang = Math.Abs(Math.Atan2(r.y - m.y, r.x - m.x));
                double dist = (r.x - m.x) * (r.x - m.x) + (r.y - m.y) * (r.y - m.y);
                if (ang < bestAngle || (ang == bestAngle && dist < bestDist)) { bestAngle = ang; bestDist = dist; best = i; }
            }
            return best;
        }

        static bool Reflex(List<(double x, double y)> xy, List<int> ring, int i)
        {
            int n = ring.Count;
            return Cross(xy[ring[(i + n - 1) % n]], xy[ring[i]], xy[ring[(i + 1) % n]]) <= 0;
        }

        static bool InTriangle((double x, double y) a, (double x, double y) b, (double x, double y) c, (double x, double y) p)
        {
            double d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        static List<(int a, int b, int c)> EarClip(List<(double x, double y)> xy, List<int> ring)
        {
            var tris = new List<(int, int, int)>();
            var v = new List<int>(ring);
            int guard = 0;
            while (v.Count > 3 && guard++ < 100000)
            {
                int n = v.Count;
                int ear = -1;
                for (int i = 0; i < n && ear < 0; i++)
                {
                    int ia = v[(i + n - 1) % n], ib = v[i], ic = v[(i + 1) % n];
                    var a = xy[ia]; var b = xy[ib]; var c = xy[ic];
                    if (Cross(a, b, c) <= 0) continue;
                    bool blocked = false;
                    for (int k = 0; k < n && !blocked; k++)
                    {
                        int ik = v[k];
                        if (ik == ia || ik == ib || ik == ic) continue;
                        var p = xy[ik];
                        if ((p.x == a.x && p.y == a.y) || (p.x == b.x && p.y == b.y) || (p.x == c.x && p.y == c.y)) continue;
                        if (InTriangle(a, b, c, p)) blocked = true;
                    }
                    if (!blocked) ear = i;
                }
                if (ear < 0)
                {
                    // Numerically stuck: cut the flattest corner.
                    double best = double.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        double c = Math.Abs(Cross(xy[v[(i + n - 1) % n]], xy[v[i]], xy[v[(i + 1) % n]]));
                        if (c < best) { best = c; ear = i; }
                    }
                }
                tris.Add((v[(ear + n - 1) % n], v[ear], v[(ear + 1) % n]));
                v.RemoveAt(ear);
            }
            if (v.Count == 3) tris.Add((v[0], v[1], v[2]));
            return tris;
        }
    }
}
