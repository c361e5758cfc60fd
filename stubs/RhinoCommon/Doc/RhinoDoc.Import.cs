// Stand-in for RhinoCommon (Rhino 8): RhinoDoc.Import, written for this project's callers. glTF / GLB files add
// meshes and their materials; other formats are dispatched here by extension.
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino
{
    public partial class RhinoDoc
    {
        /// <summary>Merges a file into this document; false when the format is not read here or the file is unreadable.</summary>
        public bool Import(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;
            switch (System.IO.Path.GetExtension(file).ToLowerInvariant())
            {
                case ".gltf":
                case ".glb":
                    return ImportGltf(file);
                case ".3dm":
                    return Import3dm(file); // the stand-in's own document format (FileIO/File3dm.cs)
                // Any other extension gives false in this stub, whereas Rhino passes other
                // formats, such as OBJ or STL, to its file-import plug-ins.
                default:
                    return false;
            }
        }

        private bool ImportGltf(string file)
        {
            GltfModel model;
            try
            {
                model = GltfReader.Read(file, RhinoMath.UnitScale(UnitSystem.Meters, ModelUnitSystem));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("glTF import failed: " + ex.Message);
                return false;
            }

            var renderMaterials = new List<RenderMaterial>();
            foreach (var gm in model.Materials)
            {
                var m = new Material { Name = string.IsNullOrEmpty(gm.Name) ? "Unnamed" : gm.Name };
                var c = gm.BaseColor;
                m.DiffuseColor = System.Drawing.Color.FromArgb(Byte(c[3]), Byte(c[0]), Byte(c[1]), Byte(c[2]));
                m.ToPhysicallyBased();
                var pb = m.PhysicallyBased;
                pb.BaseColor = new Rhino.Display.Color4f((float)c[0], (float)c[1], (float)c[2], (float)c[3]);
                pb.Metallic = gm.Metallic;
                pb.Roughness = gm.Roughness;
                pb.Emission = new Rhino.Display.Color4f((float)gm.Emissive[0], (float)gm.Emissive[1], (float)gm.Emissive[2], 1f);
                pb.Alpha = gm.Blend ? c[3] : 1.0;
                var rm = RenderMaterial.FromMaterial(m, this);
                if (gm.Image != null) rm.AddChild(RenderTexture.FromImage(gm.ImageName ?? "Unnamed", gm.Image));
                RenderMaterials.Add(rm);
                renderMaterials.Add(rm);
            }

            foreach (var gmesh in model.Meshes)
            {
                var mesh = new Mesh();
                for (int i = 0; i + 2 < gmesh.Vertices.Length; i += 3)
                    mesh.Vertices.Add(gmesh.Vertices[i], gmesh.Vertices[i + 1], gmesh.Vertices[i + 2]);
                for (int i = 0; i + 2 < gmesh.Triangles.Length; i += 3)
                    mesh.Faces.AddFace(gmesh.Triangles[i], gmesh.Triangles[i + 1], gmesh.Triangles[i + 2]);
                var attributes = CreateDefaultAttributes();
                attributes.Name = gmesh.Name;
                if (gmesh.Material >= 0 && gmesh.Material < renderMaterials.Count)
                {
                    var rm = renderMaterials[gmesh.Material];
                    attributes.RenderMaterialId = rm.Id;
                    attributes.MaterialIndex = RenderMaterials.MaterialIndexOf(rm);
                    attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                }
                Objects.AddMesh(mesh, attributes);
            }
            return true;
        }

        private static int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0.0, 1.0) * 255.0);
    }
}
