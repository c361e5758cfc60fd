// Stand-in for RhinoCommon (Rhino 8) geometry: NurbsCurve, Surface, NurbsSurface, written for this project's callers.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>Rational B-spline curve. <see cref="Knots"/> holds pointCount + degree - 1
    /// values (the two outermost knots of the textbook vector are left out).</summary>
    public class NurbsCurve : Curve
    {
        /// <summary>
        /// RhinoCommon's NurbsCurve has no constructor taking points, weights and knots, and it
        /// keeps its control points in a Points list. This stub adds such a constructor, copies
        /// each array, and fills the weights with 1 when none are given.
        /// </summary>
        public NurbsCurve(int degree, Point3d[] controlPoints, double[] weights, double[] knots)
        {
            if (controlPoints == null) throw new ArgumentNullException(nameof(controlPoints));
            if (degree < 1 || controlPoints.Length < degree + 1) throw new ArgumentException("not enough control points for the degree");
            if (knots == null || knots.Length != controlPoints.Length + degree - 1) throw new ArgumentException("knot count must be point count + degree - 1");
            Degree = degree;
            ControlPoints = (Point3d[])controlPoints.Clone();
            Weights = weights == null ? Filled(controlPoints.Length, 1.0) : (double[])weights.Clone();
            Knots = (double[])knots.Clone();
        }

        public int Degree { get; }
        public Point3d[] ControlPoints { get; }
        public double[] Weights { get; }
        public double[] Knots { get; }

        /// <summary>Clamped uniform curve through the control <paramref name="points"/>; periodic
        /// curves wrap around the first <paramref name="degree"/> points.</summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var p = new List<Point3d>(points ?? Array.Empty<Point3d>());
            if (p.Count < 2 || degree < 1) return null;
            if (periodic)
            {
                if (p.Count > 2 && Curve.SamePoint(p[0], p[p.Count - 1])) p.RemoveAt(p.Count - 1);
                if (p.Count < degree + 1) return null;
                for (int i = 0; i < degree; i++) p.Add(p[i]);
                var k = new double[p.Count + degree - 1];
                for (int i = 0; i < k.Length; i++) k[i] = i - (degree - 1);
                return new NurbsCurve(degree, p.ToArray(), null, k);
            }
            degree = Math.Min(degree, p.Count - 1);
            int n = p.Count;
            var knots = new double[n + degree - 1];
            for (int i = 0; i < knots.Length; i++)
                knots[i] = Math.Max(0, Math.Min(n - degree, i - degree + 1));
            return new NurbsCurve(degree, p.ToArray(), null, knots);
        }

        /// <summary>Exact rational quadratic ellipse arc from angle a0 to a1 in the plane.</summary>
        internal static NurbsCurve CreateConic(Plane plane, double r1, double r2, double a0, double a1)
        {
            double sweep = a1 - a0;
            int k = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
            double step = sweep / k, w = Math.Cos(step / 2);
            var pts = new Point3d[2 * k + 1];
            var wts = new double[2 * k + 1];
            Point3d At(double a, double scale) => plane.PointAt(r1 * scale * Math.Cos(a), r2 * scale * Math.Sin(a));
            for (int s = 0; s <= k; s++)
            {
                pts[2 * s] = At(a0 + s * step, 1.0);
                wts[2 * s] = 1.0;
                if (s < k)
                {
                    pts[2 * s + 1] = At(a0 + (s + 0.5) * step, 1.0 / w);
                    wts[2 * s + 1] = w;
                }
            }
            if (Math.Abs(Math.Abs(sweep) - 2 * Math.PI) < 1e-12) pts[2 * k] = pts[0];
            var knots = new double[2 * k + 2];
            knots[0] = knots[1] = a0;
            for (int s = 1; s < k; s++) knots[2 * s] = knots[2 * s + 1] = a0 + s * step;
            knots[2 * k] = knots[2 * k + 1] = a1;
            return new NurbsCurve(2, pts, wts, knots);
        }

        static double[] Filled(int n, double v) { var a = new double[n]; for (int i = 0; i < n; i++) a[i] = v; return a; }

        internal double[] FullKnots => NurbsMath.FullKnots(Knots);

        public override Interval Domain => new Interval(Knots[Degree - 1], Knots[ControlPoints.Length - 1]);

        public override Point3d PointAt(double t)
        {
            var U = FullKnots;
            int n = ControlPoints.Length;
            int span = NurbsMath.FindSpan(n, Degree, t, U);
            var N = NurbsMath.BasisFuns(span, t, Degree, U);
            double x = 0, y = 0, z = 0, ws = 0;
            for (int j = 0; j <= Degree; j++)
            {
                int i = span - Degree + j;
                double w = Weights[i] * N[j];
                x += ControlPoints[i].X * w; y += ControlPoints[i].Y * w; z += ControlPoints[i].Z * w;
                ws += w;
            }
            return new Point3d(x / ws, y / ws, z / ws);
        }

        public override bool IsValid
        {
            get
            {
                foreach (var p in ControlPoints) if (!p.IsValid) return false;
                foreach (var w in Weights) if (!(w > 0)) return false;
                for (int i = 1; i < Knots.Length; i++) if (Knots[i] < Knots[i - 1]) return false;
                return Domain.IsIncreasing;
            }
        }

        internal override List<double> SpanParameters()
        {
            var d = Domain;
            var list = new List<double> { d.T0 };
            foreach (var k in Knots)
                if (k > list[list.Count - 1] && k < d.T1) list.Add(k);
            list.Add(d.T1);
            if (Degree == 1) return list;
            // Halve each span: a single chord never stands for a whole rational span.
            var halves = new List<double> { list[0] };
            for (int i = 1; i < list.Count; i++) { halves.Add(0.5 * (list[i - 1] + list[i])); halves.Add(list[i]); }
            return halves;
        }

        public override double GetLength()
        {
            if (Degree == 1)
            {
                double l = 0;
                for (int i = 1; i < ControlPoints.Length; i++) l += ControlPoints[i - 1].DistanceTo(ControlPoints[i]);
                return l;
            }
            var s = SpanParameters();
            double len = 0;
            for (int i = 1; i < s.Count; i++)
                len += PieceLength(s[i - 1], PointAt(s[i - 1]), s[i], PointAt(s[i]), 0);
            return len;
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            if (Degree != 1) { polyline = null; return false; }
            polyline = new Polyline(ControlPoints);
            return true;
        }

        public override bool Transform(Transform xform)
        {
            // Each control point is mapped on its own and the weights are kept. This matches
            // RhinoCommon for affine transforms, but RhinoCommon maps the weighted homogeneous
            // points, so a perspective transform changes the weights there and not here.
            for (int i = 0; i < ControlPoints.Length; i++) ControlPoints[i] = xform * ControlPoints[i];
            return true;
        }

        public override GeometryBase Duplicate() => new NurbsCurve(Degree, ControlPoints, Weights, Knots);
    }

    public abstract class Surface : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Surface;

        /// <summary>Polyhedral approximation used for area and drawing.</summary>
        public abstract Brep ToBrep();
    }

    /// <summary>Rational tensor-product B-spline surface; knot vectors follow the same
    /// convention as <see cref="NurbsCurve.Knots"/>.</summary>
    public class NurbsSurface : Surface
    {
        public NurbsSurface(int degreeU, int degreeV, Point3d[,] controlPoints, double[,] weights, double[] knotsU, double[] knotsV)
        {
            // Like the curve constructor, this one exists only in the stub, because RhinoCommon's
            // NurbsSurface offers no constructor taking a point grid, weights and knots.
            if (controlPoints == null) throw new ArgumentNullException(nameof(controlPoints));
            int nu = controlPoints.GetLength(0), nv = controlPoints.GetLength(1);
            if (knotsU == null || knotsU.Length != nu + degreeU - 1 || knotsV == null || knotsV.Length != nv + degreeV - 1)
                throw new ArgumentException("knot count must be point count + degree - 1");
            DegreeU = degreeU;
            DegreeV = degreeV;
            ControlPoints = (Point3d[,])controlPoints.Clone();
            if (weights == null)
            {
                weights = new double[nu, nv];
                for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) weights[i, j] = 1.0;
            }
            Weights = (double[,])weights.Clone();
            KnotsU = (double[])knotsU.Clone();
            KnotsV = (double[])knotsV.Clone();
        }

        public int DegreeU { get; }
        public int DegreeV { get; }
        public Point3d[,] ControlPoints { get; }
        public double[,] Weights { get; }
        public double[] KnotsU { get; }
        public double[] KnotsV { get; }

        public Interval Domain(int direction)
        {
            var k = direction == 0 ? KnotsU : KnotsV;
            int d = direction == 0 ? DegreeU : DegreeV;
            int n = ControlPoints.GetLength(direction);
            return new Interval(k[d - 1], k[n - 1]);
        }

        public Point3d PointAt(double u, double v)
        {
            int nu = ControlPoints.GetLength(0), nv = ControlPoints.GetLength(1);
            var U = NurbsMath.FullKnots(KnotsU);
            var V = NurbsMath.FullKnots(KnotsV);
            int su = NurbsMath.FindSpan(nu, DegreeU, u, U), sv = NurbsMath.FindSpan(nv, DegreeV, v, V);
            var Nu = NurbsMath.BasisFuns(su, u, DegreeU, U);
            var Nv = NurbsMath.BasisFuns(sv, v, DegreeV, V);
            double x = 0, y = 0, z = 0, ws = 0;
            for (int a = 0; a <= DegreeU; a++)
                for (int b = 0; b <= DegreeV; b++)
                {
                    int i = su - DegreeU + a, j = sv - DegreeV + b;
                    double w = Weights[i, j] * Nu[a] * Nv[b];
                    var p = ControlPoints[i, j];
                    x += p.X * w; y += p.Y * w; z += p.Z * w; ws += w;
                }
            return new Point3d(x / ws, y / ws, z / ws);
        }

        public override bool IsValid
        {
            get
            {
                // Unlike NurbsCurve.IsValid and RhinoCommon, this check does not test knot order,
                // so a knot vector that decreases inside the domain still counts as valid.
                foreach (var p in ControlPoints) if (!p.IsValid) return false;
                foreach (var w in Weights) if (!(w > 0)) return false;
                return Domain(0).IsIncreasing && Domain(1).IsIncreasing;
            }
        }

        /// <summary>Grid of surface points: every knot span cut into 16 in each direction.</summary>
        internal Point3d[,] SampleGrid()
        {
            var us = Samples(KnotsU, Domain(0));
            var vs = Samples(KnotsV, Domain(1));
            var g = new Point3d[us.Count, vs.Count];
            for (int i = 0; i < us.Count; i++)
                for (int j = 0; j < vs.Count; j++) g[i, j] = PointAt(us[i], vs[j]);
            return g;
        }

        static List<double> Samples(double[] knots, Interval dom)
        {
            var breaks = new List<double> { dom.T0 };
            foreach (var k in knots) if (k > breaks[breaks.Count - 1] && k < dom.T1) breaks.Add(k);
            breaks.Add(dom.T1);
            var s = new List<double> { dom.T0 };
            for (int i = 1; i < breaks.Count; i++)
                for (int k = 1; k <= 16; k++) s.Add(k == 16 ? breaks[i] : breaks[i - 1] + (breaks[i] - breaks[i - 1]) * k / 16.0);
            return s;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // The accurate flag is ignored, and the box holds only the sampled grid points, so a
            // bulge between samples can fall outside it. RhinoCommon's accurate box encloses the
            // whole surface.
            var b = BoundingBox.Empty;
            foreach (var p in SampleGrid()) b.Union(p);
            return b;
        }

        /// <summary>Brep of the sampled grid (one facet per grid cell).</summary>
        public override Brep ToBrep()
        {
            // RhinoCommon's ToBrep wraps the exact surface in a one-face brep. This stub builds a
            // faceted brep with one planar quad per grid cell, so anything measured from it only
            // approximates the surface.
            var g = SampleGrid();
            int nu = g.GetLength(0), nv = g.GetLength(1);
            // Snap the seams of closed directions so that facets share their edge points.
            bool closedU = true, closedV = true;
            for (int j = 0; j < nv && closedU; j++) closedU = Curve.SamePoint(g[0, j], g[nu - 1, j]);
            for (int i = 0; i < nu && closedV; i++) closedV = Curve.SamePoint(g[i, 0], g[i, nv - 1]);
            if (closedU) for (int j = 0; j < nv; j++) g[nu - 1, j] = g[0, j];
            if (closedV) for (int i = 0; i < nu; i++) g[i, nv - 1] = g[i, 0];
            var brep = new Brep();
            for (int i = 0; i + 1 < nu; i++)
                for (int j = 0; j + 1 < nv; j++)
                    brep.AddFacet(new[] { g[i, j], g[i + 1, j], g[i + 1, j + 1], g[i, j + 1] });
            return brep;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < ControlPoints.GetLength(0); i++)
                for (int j = 0; j < ControlPoints.GetLength(1); j++) ControlPoints[i, j] = xform * ControlPoints[i, j];
            return true;
        }

        public override GeometryBase Duplicate() => new NurbsSurface(DegreeU, DegreeV, ControlPoints, Weights, KnotsU, KnotsV);
    }

    internal static class NurbsMath
    {
        /// <summary>Textbook knot vector: the short form with its end knots repeated once more.</summary>
        internal static double[] FullKnots(double[] knots)
        {
            var u = new double[knots.Length + 2];
            u[0] = knots[0];
            Array.Copy(knots, 0, u, 1, knots.Length);
            u[u.Length - 1] = knots[knots.Length - 1];
            return u;
        }

        /// <summary>Span index i with U[i] &lt;= t &lt; U[i+1], clamped to the domain.</summary>
        internal static int FindSpan(int n, int p, double t, double[] U)
        {
            if (t >= U[n]) { int i = n - 1; while (i > p && U[i] >= U[n]) i--; return i; }
            if (t <= U[p]) { int i = p; while (i < n - 1 && U[i + 1] <= U[p]) i++; return i; }
            int low = p, high = n;
            int mid = (low + high) / 2;
            while (t < U[mid] || t >= U[mid + 1])
            {
                if (t < U[mid]) high = mid; else low = mid;
                mid = (low + high) / 2;
            }
            return mid;
        }

        /// <summary>The p + 1 non-zero basis functions at t on span i.</summary>
        internal static double[] BasisFuns(int i, double t, int p, double[] U)
        {
            var N = new double[p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            N[0] = 1.0;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - U[i + 1 - j];
                right[j] = U[i + j] - t;
                double saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    double den = right[r + 1] + left[j - r];
                    double temp = den == 0 ? 0 : N[r] / den;
                    N[r] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                N[j] = saved;
            }
            return N;
        }
    }
}
