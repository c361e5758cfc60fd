// Stand-in for Grasshopper (inside Rhino 8): canvas attributes (pivot, bounds, layout), written for this project's callers.
using System.Drawing;

namespace Grasshopper.Kernel
{
    public class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        private RectangleF _bounds;
        private bool _layoutExpired = true;

        public GH_Attributes(T owner)
        {
            Owner = owner;
        }

        public T Owner { get; }

        public IGH_DocumentObject DocObject => Owner;

        public PointF Pivot { get; set; }

        /// <summary>Laid out again from the pivot when the layout was expired.</summary>
        public RectangleF Bounds
        {
            get
            {
                if (_layoutExpired) PerformLayout();
                return _bounds;
            }
            set => _bounds = value;
        }

        public IGH_Attributes Parent { get; set; }

        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;

        public bool IsTopLevel => Parent == null;

        public bool Selected { get; set; }

        public void ExpireLayout() => _layoutExpired = true;

        public void PerformLayout()
        {
            _layoutExpired = false;
            _bounds = Layout();
        }

        /// <summary>A box of the object's size centred on the pivot.</summary>
        protected virtual RectangleF Layout() => new RectangleF(Pivot.X - 50f, Pivot.Y - 10f, 100f, 20f);
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner)
        {
        }
    }

    /// <summary>A component's parameter: placed by the component's layout.</summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner)
        {
            Parent = parent;
        }

        protected override RectangleF Layout() => new RectangleF(Pivot.X - 10f, Pivot.Y - 10f, 20f, 20f);
    }

    /// <summary>Inputs down the left edge, outputs down the right, 20 units a row.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner)
        {
        }

        protected override RectangleF Layout()
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            int rows = Math.Max(1, Math.Max(inputs.Count, outputs.Count));
            // This stub's component box is always 120 wide and 20 per parameter row, while
            // Grasshopper widens a component's box to fit its parameter names.
            var box = new RectangleF(Pivot.X - 60f, Pivot.Y - rows * 10f, 120f, rows * 20f);
            Place(inputs, box.Left + 10f, box);
            Place(outputs, box.Right - 10f, box);
            return box;
        }

        private static void Place(List<IGH_Param> parameters, float x, RectangleF box)
        {
            float step = box.Height / Math.Max(1, parameters.Count);
            for (int i = 0; i < parameters.Count; i++)
            {
                var a = parameters[i].Attributes;
                if (a == null) continue;
                a.Pivot = new PointF(x, box.Top + step * (i + 0.5f));
                a.ExpireLayout();
            }
        }
    }
}
