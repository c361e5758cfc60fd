// Stand-in for Grasshopper (inside Rhino 8): a small set of basic components (arithmetic, series, text), written
// for this project's callers so that placed and wired definitions compute something real.
namespace Grasshopper.Kernel.Components
{
    /// <summary>R = f(A, B) on numbers.</summary>
    public abstract class GH_BinaryNumberComponent : GH_Component
    {
        protected GH_BinaryNumberComponent(string name, string nickname, string description)
            : base(name, nickname, description, "Maths", "Operators")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Number inputs only in this stub; Grasshopper's operator components take generic
            // data, so points and vectors combine too.
            pManager.AddNumberParameter("A", "A", "First operand", GH_ParamAccess.item);
            pManager.AddNumberParameter("B", "B", "Second operand", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Result", "R", "Result of the operation", GH_ParamAccess.item);
        }

        protected abstract double Operate(double a, double b);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double a = 0, b = 0;
            if (!DA.GetData(0, ref a) || !DA.GetData(1, ref b)) return;
            DA.SetData(0, Operate(a, b));
        }
    }

    public class Component_Addition : GH_BinaryNumberComponent
    {
        public Component_Addition() : base("Addition", "A+B", "Mathematical addition")
        {
        }

        public override Guid ComponentGuid => new Guid("b7cb9086-c05c-4825-92d0-d251b2b079bb");

        protected override double Operate(double a, double b) => a + b;
    }

    public class Component_Subtraction : GH_BinaryNumberComponent
    {
        public Component_Subtraction() : base("Subtraction", "A-B", "Mathematical subtraction")
        {
        }

        public override Guid ComponentGuid => new Guid("c4a860ae-e4a0-43af-94ae-b0d31e0e2501");

        protected override double Operate(double a, double b) => a - b;
    }

    public class Component_Multiplication : GH_BinaryNumberComponent
    {
        public Component_Multiplication() : base("Multiplication", "A×B", "Mathematical multiplication")
        {
        }

        public override Guid ComponentGuid => new Guid("5dfce89e-0d83-4003-a4ce-0f9f65e9e99f");

        protected override double Operate(double a, double b) => a * b;
    }

    public class Component_Division : GH_BinaryNumberComponent
    {
        public Component_Division() : base("Division", "A/B", "Mathematical division")
        {
        }

        public override Guid ComponentGuid => new Guid("9413d66b-b45a-4bb3-898e-21ee7fd00139");

        protected override double Operate(double a, double b)
        {
            if (b == 0) throw new DivideByZeroException("Division by zero");
            return a / b;
        }
    }

    /// <summary>C numbers from S in steps of N.</summary>
    public class Component_Series : GH_Component
    {
        public Component_Series() : base("Series", "Series", "Create a series of numbers", "Sets", "Sequence")
        {
        }

        public override Guid ComponentGuid => new Guid("397a9f8f-a25a-41a4-8060-f8b5afff3327");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Start", "S", "First number in the series", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Step", "N", "Step size for each successive number", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Count", "C", "Number of values in the series", GH_ParamAccess.item, 10);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Series", "S", "Series of numbers", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double start = 0, step = 0;
            int count = 0;
            if (!DA.GetData(0, ref start) || !DA.GetData(1, ref step) || !DA.GetData(2, ref count)) return;
            if (count < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Count must be zero or more");
                return;
            }
            DA.SetDataList(0, Enumerable.Range(0, count).Select(i => start + i * step));
        }
    }

    /// <summary>R = A followed by B, as text.</summary>
    public class Component_Concatenate : GH_Component
    {
        public Component_Concatenate() : base("Concatenate", "Concat", "Concatenate some fragments of text", "Sets", "Text")
        {
        }

        public override Guid ComponentGuid => new Guid("151ba0c6-5bc5-4cb0-a400-c7a63dcd27aa");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Fragment A", "A", "First text fragment", GH_ParamAccess.item);
            pManager.AddTextParameter("Fragment B", "B", "Second text fragment", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Result", "R", "Resulting text", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string a = null, b = null;
            DA.GetData(0, ref a);
            DA.GetData(1, ref b);
            DA.SetData(0, (a ?? "") + (b ?? ""));
        }
    }
}
