// Stand-in for RhinoCommon (Rhino 8) geometry: AnnotationBase, TextEntity, Dimension, Hatch, written for this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class AnnotationBase : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Annotation;

        /// <summary>Text plane; the text starts at its origin and runs along its X axis.</summary>
        public Plane Plane { get; set; } = Plane.WorldXY;

        public double TextHeight { get; set; } = 1.0;

        public virtual string PlainText { get; set; } = "";

        public override bool IsValid => Plane.IsValid && TextHeight > 0;

        /// <summary>Box of the text block, taking each character as 0.6 text heights wide.</summary>
        internal BoundingBox TextBox()
        {
            var lines = (PlainText ?? "").Replace("\r", "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            double w = 0.6 * TextHeight * longest, h = TextHeight * (1.6 * lines.Length - 0.6);
            return new BoundingBox(new[] { Plane.PointAt(0, 0), Plane.PointAt(w, 0), Plane.PointAt(w, h), Plane.PointAt(0, h) });
        }

        public override bool Transform(Transform xform)
        {
            var p = Plane;
            var up = xform * (p.Origin + p.YAxis) - xform * p.Origin;
            if (!p.Transform(xform)) return false;
            Plane = p;
            TextHeight *= up.Length;
            return true;
        }

        internal void CopyTo(AnnotationBase other)
        {
            other.Plane = Plane;
            other.TextHeight = TextHeight;
            other.PlainText = PlainText;
        }
    }

    public class TextEntity : AnnotationBase
    {
        public TextEntity() { }

        /// <summary>
        /// The accurate flag is ignored, and the box is the character-count estimate from TextBox.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => TextBox();

        public override GeometryBase Duplicate()
        {
            var t = new TextEntity();
            CopyTo(t);
            return t;
        }
    }

    /// <summary>A linear dimension between two definition points.</summary>
    public class Dimension : AnnotationBase
    {
        string _text;

        /// <summary>
        /// Dimension is concrete here and can be constructed directly, unlike RhinoCommon, where it
        /// is abstract and linear dimensions are LinearDimension objects.
        /// </summary>
        public Dimension() { }

        public Dimension(Point3d defPoint1, Point3d defPoint2, Point3d dimensionLinePoint)
        {
            DefPoint1 = defPoint1;
            DefPoint2 = defPoint2;
            DimensionLinePoint = dimensionLinePoint;
        }

        public Point3d DefPoint1 { get; set; }
        public Point3d DefPoint2 { get; set; }
        public Point3d DimensionLinePoint { get; set; }

        /// <summary>Direction the distance is measured along; zero measures the straight distance.</summary>
        public Vector3d MeasureDirection { get; set; }

        /// <summary>The measured distance.</summary>
        public double NumericValue
        {
            get
            {
                var d = DefPoint2 - DefPoint1;
                var m = MeasureDirection;
                return m.Unitize() ? Math.Abs(d * m) : d.Length;
            }
        }

        /// <summary>The displayed text: the measurement, or a set text in which "&lt;&gt;" stands
        /// for the measurement.</summary>
        public override string PlainText
        {
            get
            {
                // The value is always rounded to two decimals in invariant culture, unlike
                // RhinoCommon, where the dimension style sets precision and format.
                string value = Math.Round(NumericValue, 2).ToString(CultureInfo.InvariantCulture);
                return string.IsNullOrEmpty(_text) ? value : _text.Replace("<>", value);
            }
            set => _text = value;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = new BoundingBox(new[] { DefPoint1, DefPoint2, DimensionLinePoint });
            return b;
        }

        public override bool Transform(Transform xform)
        {
            if (!base.Transform(xform)) return false;
            DefPoint1 = xform * DefPoint1;
            DefPoint2 = xform * DefPoint2;
            DimensionLinePoint = xform * DimensionLinePoint;
            MeasureDirection = xform * MeasureDirection;
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var d = new Dimension(DefPoint1, DefPoint2, DimensionLinePoint) { MeasureDirection = MeasureDirection };
            d.Plane = Plane;
            d.TextHeight = TextHeight;
            d._text = _text;
            return d;
        }
    }

    /// <summary>A filled region: closed outer boundary curves with holes.</summary>
    public class Hatch : GeometryBase
    {
        readonly List<Curve> _outer = new List<Curve>();
        readonly List<Curve> _inner = new List<Curve>();

        public Hatch(IEnumerable<Curve> outerLoops, IEnumerable<Curve> innerLoops, int hatchPatternIndex)
        {
            if (outerLoops != null) foreach (var c in outerLoops) if (c != null) _outer.Add(c.DuplicateCurve());
            if (innerLoops != null) foreach (var c in innerLoops) if (c != null) _inner.Add(c.DuplicateCurve());
            PatternIndex = hatchPatternIndex;
        }

        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; } = 1.0;

        public override ObjectType ObjectType => ObjectType.Hatch;

        public override bool IsValid
        {
            get
            {
                if (_outer.Count == 0) return false;
                foreach (var c in _outer) if (!c.IsValid || !c.IsClosed) return false;
                foreach (var c in _inner) if (!c.IsValid || !c.IsClosed) return false;
                return true;
            }
        }

        /// <summary>One hatch per region bounded by the closed planar curves (nested curves are holes).</summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            if (curves == null) return null;
            var src = new List<Curve>();
            var loops = new List<List<Point3d>>();
            foreach (var c in curves)
            {
                var l = Brep.ClosedLoop(c, tolerance);
                if (l == null) continue;
                src.Add(c);
                loops.Add(l);
            }
            var result = new List<Hatch>();
            foreach (var r in Brep.PlanarRegions(loops, tolerance))
            {
                var inner = new List<Curve>();
                foreach (int i in r.Holes) inner.Add(src[i]);
                result.Add(new Hatch(new[] { src[r.Outer] }, inner, hatchPatternIndex)
                {
                    PatternRotation = rotationRadians,
                    PatternScale = scale
                });
            }
            return result.ToArray();
        }

        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
            => Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, tolerance);

        /// <summary>Copies of the outer (true) or inner (false) boundary curves; the caller owns them.</summary>
        public Curve[] Get3dCurves(bool outer)
        {
            var src = outer ? _outer : _inner;
            var copy = new Curve[src.Count];
            for (int i = 0; i < src.Count; i++) copy[i] = src[i].DuplicateCurve();
            return copy;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty;
            foreach (var c in _outer) b.Union(c.GetBoundingBox(accurate));
            return b;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var c in _outer) c.Transform(xform);
            foreach (var c in _inner) c.Transform(xform);
            // This returns true even when a boundary curve fails to transform, unlike RhinoCommon,
            // whose Transform reports failure with false.
            return true;
        }

        public override GeometryBase Duplicate()
            => new Hatch(_outer, _inner, PatternIndex) { PatternRotation = PatternRotation, PatternScale = PatternScale };
    }
}
