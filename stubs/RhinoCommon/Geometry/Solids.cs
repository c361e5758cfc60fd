// Stand-in for RhinoCommon (Rhino 8) geometry: Box, Sphere, Cylinder, Cone, Torus, written for this project's callers.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>An oriented box: a plane and an interval along each of its axes.</summary>
    public struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            Plane = basePlane;
            X = xSize;
            Y = ySize;
            Z = zSize;
        }

        public Box(BoundingBox bbox)
        {
            Plane = Plane.WorldXY;
            X = new Interval(bbox.Min.X, bbox.Max.X);
            Y = new Interval(bbox.Min.Y, bbox.Max.Y);
            Z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }

        public static Box Empty => new Box(Plane.WorldXY, new Interval(0, 0), new Interval(0, 0), new Interval(0, 0));

        public bool IsValid => Plane.IsValid && X.IsIncreasing && Y.IsIncreasing && Z.IsIncreasing;
        public double Volume => X.Length * Y.Length * Z.Length;
        public double Area => 2 * (X.Length * Y.Length + Y.Length * Z.Length + Z.Length * X.Length);
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());

        public Point3d PointAt(double x, double y, double z)
            => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));

        /// <summary>The 8 corners: bottom (Z.T0) counter-clockwise from (X.T0,Y.T0), then top.</summary>
        public Point3d[] GetCorners()
        {
            var p = Plane;
            return new[]
            {
                p.PointAt(X.T0, Y.T0, Z.T0), p.PointAt(X.T1, Y.T0, Z.T0), p.PointAt(X.T1, Y.T1, Z.T0), p.PointAt(X.T0, Y.T1, Z.T0),
                p.PointAt(X.T0, Y.T0, Z.T1), p.PointAt(X.T1, Y.T0, Z.T1), p.PointAt(X.T1, Y.T1, Z.T1), p.PointAt(X.T0, Y.T1, Z.T1),
            };
        }

        public bool Transform(Transform xform)
        {
            // Only motions (and uniform scales) keep a box a box; others are refused.
            var p = Plane;
            var c = GetCorners();
            if (!p.Transform(xform)) return false;
            var t = new Point3d[8];
            for (int i = 0; i < 8; i++) t[i] = xform * c[i];
            p.ClosestParameter(t[0], out double x0, out double y0);
            p.ClosestParameter(t[6], out double x1, out double y1);
            double z0 = p.DistanceTo(t[0]), z1 = p.DistanceTo(t[6]);
            Plane = p;
            X = new Interval(Math.Min(x0, x1), Math.Max(x0, x1));
            Y = new Interval(Math.Min(y0, y1), Math.Max(y0, y1));
            Z = new Interval(Math.Min(z0, z1), Math.Max(z0, z1));
            return true;
        }

        /// <summary>Closed six-face brep with outward faces; null when the box is invalid.</summary>
        public Brep ToBrep()
        {
            if (!IsValid) return null;
            var c = GetCorners();
            var b = new Brep();
            // Each face counter-clockwise seen from outside.
            b.Faces.Add(new[] { c[0], c[3], c[2], c[1] }, null); // bottom
            b.Faces.Add(new[] { c[4], c[5], c[6], c[7] }, null); // top
            b.Faces.Add(new[] { c[0], c[1], c[5], c[4] }, null); // front (-Y)
            b.Faces.Add(new[] { c[1], c[2], c[6], c[5] }, null); // right (+X)
            b.Faces.Add(new[] { c[2], c[3], c[7], c[6] }, null); // back (+Y)
            b.Faces.Add(new[] { c[3], c[0], c[4], c[7] }, null); // left (-X)
            return b;
        }
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }
        public Sphere(Plane equatorialPlane, double radius) { EquatorialPlane = equatorialPlane; Radius = radius; }

        public Plane EquatorialPlane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => EquatorialPlane.Origin;
        public double Diameter => 2 * Radius;
        public bool IsValid => EquatorialPlane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
        public BoundingBox BoundingBox
            => new BoundingBox(Center - new Vector3d(Radius, Radius, Radius), Center + new Vector3d(Radius, Radius, Radius));

        /// <summary>Closed polyhedral sphere (64 x 32 facets) through points of the exact sphere.</summary>
        public Brep ToBrep()
        {
            // RhinoCommon returns an exact smooth sphere here. This stub instead revolves a
            // 33-point meridian through 64 steps: exact poles at j = 0 and 32, with 31 points
            // between them spaced 180/32 degrees apart.
            if (!IsValid) return null;
            var profile = new List<(double r, double z)>();
            const int lat = 32;
            for (int j = 0; j <= lat; j++)
            {
                double a = -Math.PI / 2 + Math.PI * j / lat;
                profile.Add(j == 0 || j == lat ? (0.0, Math.Sign(a) * Radius) : (Radius * Math.Cos(a), Radius * Math.Sin(a)));
            }
            return Brep.Revolve(EquatorialPlane, profile, 64);
        }
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height)
        {
            BasePlane = baseCircle.Plane;
            Radius = baseCircle.Radius;
            Height1 = 0;
            Height2 = height;
        }

        public Plane BasePlane { get; set; }
        public double Radius { get; set; }
        public double Height1 { get; set; }
        public double Height2 { get; set; }
        public double TotalHeight => Height2 - Height1;
        public Point3d Center => BasePlane.Origin;
        public Vector3d Axis => BasePlane.ZAxis;
        public bool IsFinite => RhinoMath.IsValidDouble(Height1) && RhinoMath.IsValidDouble(Height2) && Height1 != Height2;
        public bool IsValid => BasePlane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0 && IsFinite;

        public Circle CircleAt(double linearParameter)
        {
            var p = BasePlane;
            p.Origin = p.Origin + p.ZAxis * linearParameter;
            return new Circle(p, Radius);
        }

        /// <summary>Polyhedral cylinder (128 facets around); closed when both ends are capped.</summary>
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            // RhinoCommon gives an exact cylindrical face with flat caps. This stub revolves a
            // profile of two to four points in 128 steps, and each capped end adds a point at
            // radius 0. The heights are sorted first, so Height1 = 5 with Height2 = 0 still runs
            // from z 0 to 5.
            if (!IsValid) return null;
            double z0 = Math.Min(Height1, Height2), z1 = Math.Max(Height1, Height2);
            var profile = new List<(double r, double z)>();
            if (capBottom) profile.Add((0, z0));
            profile.Add((Radius, z0));
            profile.Add((Radius, z1));
            if (capTop) profile.Add((0, z1));
            return Brep.Revolve(BasePlane, profile, 128);
        }
    }

    /// <summary>A right circular cone with its apex at the plane origin and its base circle
    /// <see cref="Height"/> along the plane normal.</summary>
    public struct Cone
    {
        public Cone(Plane plane, double height, double radius)
        {
            Plane = plane;
            Height = height;
            Radius = radius;
        }

        public Plane Plane { get; set; }
        public double Height { get; set; }
        public double Radius { get; set; }
        public Point3d ApexPoint => Plane.Origin;
        public Point3d BasePoint => Plane.Origin + Plane.ZAxis * Height;
        public Vector3d Axis => Plane.ZAxis;
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Height) && RhinoMath.IsValidDouble(Radius)
                               && Height != 0 && Radius > 0;

        /// <summary>Polyhedral cone (128 facets around); closed when the base is capped.</summary>
        public Brep ToBrep(bool capBottom)
        {
            // RhinoCommon returns an exact conical surface, while this stub revolves a profile in
            // 128 steps. When Height is negative the order is reversed so the profile still runs
            // from low z to high z. For example, Height = -3 gives cap centre (0,-3), then rim
            // (Radius,-3), then apex (0,0).
            if (!IsValid) return null;
            var profile = new List<(double r, double z)>();
            if (Height > 0)
            {
                profile.Add((0, 0));
                profile.Add((Radius, Height));
                if (capBottom) profile.Add((0, Height));
            }
            else
            {
                if (capBottom) profile.Add((0, Height));
                profile.Add((Radius, Height));
                profile.Add((0, 0));
            }
            return Brep.Revolve(Plane, profile, 128);
        }
    }

    public struct Torus
    {
        public Torus(Plane basePlane, double majorRadius, double minorRadius)
        {
            Plane = basePlane;
            MajorRadius = majorRadius;
            MinorRadius = minorRadius;
        }

        public Plane Plane { get; set; }
        public double MajorRadius { get; set; }
        public double MinorRadius { get; set; }
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(MajorRadius) && RhinoMath.IsValidDouble(MinorRadius)
                               && MinorRadius > 0 && MajorRadius > MinorRadius;

        /// <summary>Exact rational surface: the tube circle revolved about the plane's Z axis.</summary>
        public NurbsSurface ToNurbsSurface()
        {
            if (!IsValid) return null;
            // Tube circle in the (radius, height) half plane and the unit revolution circle.
            var tube = NurbsCurve.CreateConic(Plane.WorldXY, MinorRadius, MinorRadius, 0, 2 * Math.PI);
            var ring = NurbsCurve.CreateConic(Plane.WorldXY, 1, 1, 0, 2 * Math.PI);
            int nu = ring.ControlPoints.Length, nv = tube.ControlPoints.Length;
            var pts = new Point3d[nu, nv];
            var w = new double[nu, nv];
            for (int i = 0; i < nu; i++)
            {
                var c = ring.ControlPoints[i];
                for (int j = 0; j < nv; j++)
                {
                    var t = tube.ControlPoints[j];
                    double rad = MajorRadius + t.X;
                    pts[i, j] = Plane.PointAt(rad * c.X, rad * c.Y, t.Y);
                    w[i, j] = ring.Weights[i] * tube.Weights[j];
                }
            }
            return new NurbsSurface(2, 2, pts, w, (double[])ring.Knots.Clone(), (double[])tube.Knots.Clone());
        }
    }
}
