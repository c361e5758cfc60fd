// Stand-in for RhinoCommon (Rhino 8): materials (basic and physically based), textures, Color4f and FileReference,
// written for this project's callers. Plain values that round-trip what was set.
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Display
{
    public struct Color4f : IEquatable<Color4f>
    {
        public Color4f(float red, float green, float blue, float alpha)
        {
            R = red;
            G = green;
            B = blue;
            A = alpha;
        }

        public Color4f(Color color)
            : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f)
        {
        }

        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        public static Color4f Black => new Color4f(0f, 0f, 0f, 1f);

        public static Color4f White => new Color4f(1f, 1f, 1f, 1f);

        public Color AsSystemColor() => Color.FromArgb(Byte(A), Byte(R), Byte(G), Byte(B));

        private static int Byte(float f) => (int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);

        public bool Equals(Color4f other) => R == other.R && G == other.G && B == other.B && A == other.A;

        public override bool Equals(object obj) => obj is Color4f c && Equals(c);

        public override int GetHashCode() => HashCode.Combine(R, G, B, A);

        public static bool operator ==(Color4f a, Color4f b) => a.Equals(b);

        public static bool operator !=(Color4f a, Color4f b) => !a.Equals(b);

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", R, G, B, A);
    }
}

namespace Rhino.FileIO
{
    public class FileReference
    {
        private FileReference(string fullPath, string relativePath)
        {
            FullPath = fullPath;
            RelativePath = relativePath;
        }

        public static FileReference CreateFromFullAndRelativePaths(string fullPath, string relativePath) =>
            new FileReference(fullPath, relativePath);

        public static FileReference CreateFromFullPath(string fullPath) => new FileReference(fullPath, null);

        public string FullPath { get; }

        public string RelativePath { get; }

        public bool IsSet => !string.IsNullOrEmpty(FullPath) || !string.IsNullOrEmpty(RelativePath);
    }
}

namespace Rhino.DocObjects
{
    public enum TextureType
    {
        None,
        Bitmap,
        Bump,
        Transparency,
        Emap,
        PBR_BaseColor,
        PBR_Subsurface,
        PBR_SubsurfaceScattering,
        PBR_SubsurfaceScatteringRadius,
        PBR_Metallic,
        PBR_Specular,
        PBR_SpecularTint,
        PBR_Roughness,
        PBR_Anisotropic,
        PBR_Anisotropic_Rotation,
        PBR_Sheen,
        PBR_SheenTint,
        PBR_Clearcoat,
        PBR_ClearcoatRoughness,
        PBR_OpacityIor,
        PBR_OpacityRoughness,
        PBR_Emission,
        PBR_AmbientOcclusion,
        PBR_Displacement,
        PBR_ClearcoatBump,
        PBR_Alpha
    }

    public class Texture
    {
        public Texture()
        {
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();

        public bool Enabled { get; set; } = true;

        public TextureType TextureType { get; set; } = TextureType.Bitmap;

        public Transform UvwTransform { get; set; } = Transform.Identity;

        public Rhino.FileIO.FileReference FileReference { get; set; }

        public string FileName
        {
            get => FileReference?.FullPath;
            set => FileReference = value == null ? null : Rhino.FileIO.FileReference.CreateFromFullPath(value);
        }

        internal Texture Duplicate() => (Texture)MemberwiseClone();
    }

    public class Material
    {
        internal List<Texture> Textures = new List<Texture>();

        public Material()
        {
        }

        public string Name { get; set; }

        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>Index in the document's material table; -1 outside a table.</summary>
        public int MaterialIndex { get; internal set; } = -1;

        public Color DiffuseColor { get; set; } = Color.White;

        public Color EmissionColor { get; set; } = Color.Black;

        public Color SpecularColor { get; set; } = Color.White;

        public double Transparency { get; set; }

        public double Shine { get; set; }

        public double Reflectivity { get; set; }

        public double IndexOfRefraction { get; set; } = 1.0;

        public bool IsPhysicallyBased => PhysicallyBased != null;

        /// <summary>Null until ToPhysicallyBased.</summary>
        public PhysicallyBasedMaterial PhysicallyBased { get; private set; }

        /// <summary>Makes the material physically based, starting from its diffuse, emission and transparency.</summary>
        public void ToPhysicallyBased()
        {
            if (PhysicallyBased != null) return;
            PhysicallyBased = new PhysicallyBasedMaterial(this)
            {
                BaseColor = new Color4f(DiffuseColor),
                Emission = new Color4f(EmissionColor),
                Opacity = 1.0 - Transparency,
                OpacityIOR = IndexOfRefraction > 1.0 ? IndexOfRefraction : 1.5
            };
        }

        public Texture[] GetTextures() => Textures.ToArray();

        public bool SetTexture(Texture texture, TextureType which)
        {
            if (texture == null) return false;
            var t = texture.Duplicate();
            t.TextureType = which;
            Textures.RemoveAll(x => x.TextureType == which);
            Textures.Add(t);
            return true;
        }

        public Texture GetTexture(TextureType which) => Textures.FirstOrDefault(t => t.TextureType == which);

        internal Material Duplicate()
        {
            var copy = (Material)MemberwiseClone();
            copy.Textures = Textures.Select(t => t.Duplicate()).ToList();
            copy.PhysicallyBased = PhysicallyBased?.CopyFor(copy);
            return copy;
        }

        public override string ToString() => Name ?? "";
    }

    public class PhysicallyBasedMaterial
    {
        private Material _owner;

        internal PhysicallyBasedMaterial(Material owner)
        {
            _owner = owner;
        }

        public Color4f BaseColor { get; set; } = Color4f.White;
        public Color4f Emission { get; set; } = Color4f.Black;
        public double Metallic { get; set; }
        public double Roughness { get; set; } = 0.5;
        public double Opacity { get; set; } = 1.0;
        public double OpacityIOR { get; set; } = 1.5;
        public double OpacityRoughness { get; set; }
        public double Clearcoat { get; set; }
        public double ClearcoatRoughness { get; set; }
        public double Specular { get; set; } = 0.5;
        public double Sheen { get; set; }
        public double Subsurface { get; set; }
        public double Anisotropic { get; set; }
        public double Alpha { get; set; } = 1.0;

        public Material Material => _owner;

        public Texture[] GetTextures() => _owner.GetTextures();

        public bool SetTexture(Texture texture, TextureType which) => _owner.SetTexture(texture, which);

        public Texture GetTexture(TextureType which) => _owner.GetTexture(which);

        internal PhysicallyBasedMaterial CopyFor(Material owner)
        {
            var copy = (PhysicallyBasedMaterial)MemberwiseClone();
            copy._owner = owner;
            return copy;
        }
    }
}
