// Stand-in for RhinoCommon (Rhino 8) geometry: Mesh (vertices + triangle/quad faces) and SubD, written for this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>Triangle (C == D) or quad face of a mesh.</summary>
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }

        public override ObjectType ObjectType => ObjectType.Mesh;

        public override bool IsValid
        {
            get
            {
                if (Vertices.Count < 3 || Faces.Count == 0) return false;
                foreach (var v in Vertices) if (!v.IsValid) return false;
                foreach (var f in Faces)
                {
                    int n = Vertices.Count;
                    if (f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0 || f.A >= n || f.B >= n || f.C >= n || f.D >= n) return false;
                }
                return true;
            }
        }

        /// <summary>Every edge is shared by exactly two faces.</summary>
        public bool IsClosed
        {
            get
            {
                if (Faces.Count == 0) return false;
                var count = new Dictionary<(int, int), int>();
                foreach (var f in Faces)
                {
                    var idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                    for (int i = 0; i < idx.Length; i++)
                    {
                        int a = idx[i], b = idx[(i + 1) % idx.Length];
                        if (a == b) continue;
                        var key = a < b ? (a, b) : (b, a);
                        count[key] = count.TryGetValue(key, out int c) ? c + 1 : 1;
                    }
                }
                foreach (var c in count.Values) if (c != 2) return false;
                return true;
            }
        }

        internal List<Point3d[]> Triangles()
        {
            var list = new List<Point3d[]>(Faces.Count * 2);
            foreach (var f in Faces)
            {
                list.Add(new[] { Vertices[f.A], Vertices[f.B], Vertices[f.C] });
                if (f.IsQuad) list.Add(new[] { Vertices[f.A], Vertices[f.C], Vertices[f.D] });
            }
            return list;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform * Vertices[i];
            if (xform.Determinant < 0) Faces.Flip();
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var m = new Mesh();
            foreach (var v in Vertices) m.Vertices.Add(v);
            foreach (var f in Faces) m.Faces.AddFace(f);
            return m;
        }

        public Mesh DuplicateMesh() => (Mesh)Duplicate();
    }

    public class MeshVertexList : IEnumerable<Point3d>
    {
        /// <summary>
        /// Vertices are stored as double-precision Point3d here. RhinoCommon's vertex list stores
        /// single-precision Point3f, so there the indexer and enumeration yield Point3f and stored
        /// coordinates lose precision.
        /// </summary>
        readonly List<Point3d> _v = new List<Point3d>();

        public int Count => _v.Count;

        public Point3d this[int index]
        {
            get => _v[index];
            set => _v[index] = value;
        }

        public int Add(Point3d vertex) { _v.Add(vertex); return _v.Count - 1; }
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public void AddVertices(IEnumerable<Point3d> vertices) => _v.AddRange(vertices);
        public void Clear() => _v.Clear();
        public Point3d[] ToPoint3dArray() => _v.ToArray();

        public IEnumerator<Point3d> GetEnumerator() => _v.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _v.GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly List<MeshFace> _f = new List<MeshFace>();

        public int Count => _f.Count;
        public MeshFace this[int index]
        {
            get => _f[index];
            set => _f[index] = value;
        }

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public int AddFace(MeshFace face) { _f.Add(face); return _f.Count - 1; }
        public void Clear() => _f.Clear();

        internal void Flip()
        {
            for (int i = 0; i < _f.Count; i++)
            {
                var f = _f[i];
                _f[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
            }
        }

        public IEnumerator<MeshFace> GetEnumerator() => _f.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _f.GetEnumerator();
    }

    /// <summary>Subdivision surface, kept as its control net.</summary>
    public class SubD : GeometryBase
    {
        /// <summary>
        /// This SubD is only a copy of its control net, and the bounding box, transform and closed
        /// test all act on the net's vertices and faces. RhinoCommon's SubD is the limit surface
        /// that such a net defines.
        /// </summary>
        SubD(Mesh controlNet) { ControlNet = controlNet; }

        public Mesh ControlNet { get; }

        public static SubD CreateFromMesh(Mesh mesh) => mesh == null || !mesh.IsValid ? null : new SubD(mesh.DuplicateMesh());

        public override ObjectType ObjectType => ObjectType.SubD;
        public override bool IsValid => ControlNet.IsValid;
        public bool IsSolid => ControlNet.IsClosed;
        public override BoundingBox GetBoundingBox(bool accurate) => ControlNet.GetBoundingBox(accurate);
        public override bool Transform(Transform xform) => ControlNet.Transform(xform);
        public override GeometryBase Duplicate() => new SubD(ControlNet.DuplicateMesh());
    }
}
