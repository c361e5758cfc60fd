// Stand-in for RhinoCommon (Rhino 8) geometry: VolumeMassProperties and AreaMassProperties, written for this project's callers.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>Volume and centroid of a closed brep or mesh (divergence theorem over its faces).</summary>
    public class VolumeMassProperties : IDisposable
    {
        VolumeMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }

        public double Volume { get; }
        public Point3d Centroid { get; }
        /// <summary>
        /// The error bound is always 0 in this stub, while RhinoCommon reports the estimated error
        /// of its numeric integration.
        /// </summary>
        public double VolumeError => 0.0;

        /// <summary>Null when the brep is not a closed solid.</summary>
        public static VolumeMassProperties Compute(Brep brep) => Compute(brep, true, true, false, false);

        public static VolumeMassProperties Compute(Brep brep, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (brep == null || !brep.IsValid || !brep.IsSolid) return null;
            double v = Volumes.Signed(brep);
            Point3d c = firstMoments ? Volumes.Centroid(Volumes.Triangles(brep), true) : Point3d.Unset;
            return new VolumeMassProperties(Math.Abs(v), c);
        }

        /// <summary>Null when the mesh is not closed.</summary>
        public static VolumeMassProperties Compute(Mesh mesh) => Compute(mesh, true, true, false, false);

        public static VolumeMassProperties Compute(Mesh mesh, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (mesh == null || !mesh.IsValid || !mesh.IsClosed) return null;
            var tris = mesh.Triangles();
            double v = 0;
            var o = mesh.GetBoundingBox(true).Center;
            foreach (var t in tris) v += Volumes.Tet(o, t);
            Point3d c = firstMoments ? Volumes.Centroid(tris, true) : Point3d.Unset;
            return new VolumeMassProperties(Math.Abs(v), c);
        }

        /// <summary>
        /// Dispose does nothing here because nothing native is held, while RhinoCommon's releases
        /// the unmanaged mass-properties object.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Area and area centroid of a brep, mesh or surface.</summary>
    public class AreaMassProperties : IDisposable
    {
        AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }

        public double Area { get; }
        public Point3d Centroid { get; }
        public double AreaError => 0.0;

        public static AreaMassProperties Compute(Brep brep) => Compute(brep, true, true, false, false);

        public static AreaMassProperties Compute(Brep brep, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (brep == null || !brep.IsValid) return null;
            double a = 0;
            foreach (var f in brep.Faces) a += f.AreaVector.Length;
            Point3d c = firstMoments ? Volumes.Centroid(Volumes.Triangles(brep), false) : Point3d.Unset;
            return new AreaMassProperties(a, c);
        }

        public static AreaMassProperties Compute(Mesh mesh) => Compute(mesh, true, true, false, false);

        public static AreaMassProperties Compute(Mesh mesh, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (mesh == null || !mesh.IsValid) return null;
            var tris = mesh.Triangles();
            double a = 0;
            foreach (var t in tris) a += Volumes.TriangleArea(t);
            Point3d c = firstMoments ? Volumes.Centroid(tris, false) : Point3d.Unset;
            return new AreaMassProperties(a, c);
        }

        public static AreaMassProperties Compute(Surface surface) => Compute(surface, true, true, false, false);

        public static AreaMassProperties Compute(Surface surface, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (surface == null || !surface.IsValid) return null;
            // The area comes from the faceted brep of Surface.ToBrep, so a curved surface gets an
            // approximate area and centroid, unlike RhinoCommon, which integrates the surface
            // itself.
            return Compute(surface.ToBrep(), area, firstMoments, secondMoments, productMoments);
        }

        public void Dispose() { }
    }

    internal static class Volumes
    {
        /// <summary>Signed volume of a closed brep (positive for outward faces).</summary>
        internal static double Signed(Brep brep)
        {
            var o = brep.GetBoundingBox(true).Center;
            double v = 0;
            foreach (var f in brep.Faces)
                if (f.Outer.Count > 0) v += (f.Outer[0] - o) * f.AreaVector;
            return v / 3.0;
        }

        internal static List<Point3d[]> Triangles(Brep brep)
        {
            var all = new List<Point3d[]>();
            foreach (var f in brep.Faces) all.AddRange(f.Triangles());
            return all;
        }

        internal static double Tet(Point3d o, Point3d[] t)
        {
            var a = t[0] - o; var b = t[1] - o; var c = t[2] - o;
            return a * Vector3d.CrossProduct(b, c) / 6.0;
        }

        internal static double TriangleArea(Point3d[] t)
            => 0.5 * Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length;

        /// <summary>Volume centroid (tetrahedra to a common point) or area centroid.</summary>
        internal static Point3d Centroid(List<Point3d[]> tris, bool byVolume)
        {
            if (tris.Count == 0) return Point3d.Unset;
            var box = BoundingBox.Empty;
            foreach (var t in tris) foreach (var p in t) box.Union(p);
            var o = box.Center;
            double sum = 0, x = 0, y = 0, z = 0;
            foreach (var t in tris)
            {
                double w;
                Vector3d c;
                if (byVolume)
                {
                    w = Tet(o, t);
                    c = ((t[0] - o) + (t[1] - o) + (t[2] - o)) / 4.0;
                }
                else
                {
                    w = TriangleArea(t);
                    c = ((t[0] - o) + (t[1] - o) + (t[2] - o)) / 3.0;
                }
                sum += w; x += w * c.X; y += w * c.Y; z += w * c.Z;
            }
            if (sum == 0) return Point3d.Unset;
            return o + new Vector3d(x / sum, y / sum, z / sum);
        }
    }
}
