// Stand-in for RhinoCommon (Rhino 8) geometry: Extrusion (a profile curve swept along a straight path), written for this project's callers.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class Extrusion : Surface
    {
        /// <summary>The profile (in world position, at <paramref name="pathStart"/>'s end of the
        /// extrusion) swept by the vector from <paramref name="pathStart"/> to
        /// <paramref name="pathEnd"/>.</summary>
        public Extrusion(Curve profile, Point3d pathStart, Point3d pathEnd, bool isCapped)
        {
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
            PathStart = pathStart;
            PathEnd = pathEnd;
            IsCapped = isCapped;
        }

        public Curve Profile { get; }
        public Point3d PathStart { get; private set; }
        public Point3d PathEnd { get; private set; }
        public Vector3d PathTangent { get { var d = PathEnd - PathStart; d.Unitize(); return d; } }
        public bool IsCapped { get; }

        public override ObjectType ObjectType => ObjectType.Extrusion;

        public bool IsSolid => IsCapped && Profile.IsClosed;

        public override bool IsValid => Profile.IsValid && PathStart.IsValid && PathEnd.IsValid && PathStart != PathEnd;

        /// <summary>Extrudes a planar curve by <paramref name="height"/> along its plane normal
        /// (for curves not standing vertically, the normal pointing up).</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.IsValid || height == 0 || !RhinoMath.IsValidDouble(height)) return null;
            var pts = planarCurve.Tessellate(0, 0.1, 0, 0, 0);
            var n = Geom.Newell(pts);
            if (!n.Unitize()) return null;
            double flat = 1e-8 * Math.Max(1, planarCurve.GetLength());
            foreach (var p in pts)
                if (Math.Abs((p - pts[0]) * n) > flat) return null;
            if (Math.Abs(n.Z) > 1e-9 && n.Z < 0) n = -n;
            var start = planarCurve.PointAtStart;
            return new Extrusion(planarCurve.DuplicateCurve(), start, start + n * height, cap && planarCurve.IsClosed);
        }

        public Brep ToBrep(bool splitKinkyFaces)
        {
            // splitKinkyFaces is ignored in this stub. RhinoCommon splits the side faces at kinks
            // of the profile when it is true.
            if (!IsValid) return null;
            var path = new LineCurve(PathStart, PathEnd);
            if (Profile.IsClosed)
            {
                var faces = Brep.CreatePlanarBreps(new[] { Profile }, 1e-6 * Math.Max(1, Profile.GetLength()));
                if (faces == null || faces.Length == 0) return null;
                return faces[0].Faces[0].CreateExtrusion(path, IsCapped);
            }
            var d = PathEnd - PathStart;
            var pts = Profile.Tessellate(0, 0.1, 0, 0, 0);
            var brep = new Brep();
            for (int i = 0; i + 1 < pts.Count; i++)
                brep.AddFacet(new[] { pts[i], pts[i + 1], pts[i + 1] + d, pts[i] + d });
            return brep.Faces.Count > 0 ? brep : null;
        }

        public override Brep ToBrep() => ToBrep(false);

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = Profile.GetBoundingBox(accurate);
            if (!b.IsValid) return b;
            var d = PathEnd - PathStart;
            b.Union(new BoundingBox(b.Min + d, b.Max + d));
            return b;
        }

        public override bool Transform(Transform xform)
        {
            if (!Profile.Transform(xform)) return false;
            PathStart = xform * PathStart;
            PathEnd = xform * PathEnd;
            return true;
        }

        public override GeometryBase Duplicate() => new Extrusion(Profile.DuplicateCurve(), PathStart, PathEnd, IsCapped);
    }
}
