using System;

namespace RhinoAIRender.Agent.Cad
{
    // <summary>
    // Parameter specification of a CAD action: name, type, whether it is required,
    // its documented numeric range and whether null stands for the default.
    // </summary>
    public sealed class CadParamSpec
    {
        public string Name;
        public CadParamType Type;
        public bool Required;
        /// <summary>
        /// NaN means the range has no bound on that side.
        /// </summary>
        public double Min = double.NaN;
        public double Max = double.NaN;
        /// <summary>
        /// When set, a null argument is taken as the default value rather than as a missing value.
        /// </summary>
        public bool NullMeansDefault;

        public CadParamSpec(string name, CadParamType type, bool required
            = false, double min = double.NaN, double max = double.NaN, bool nullMeansDefault = false)
        {
            Name = name;
            Type = type;
            Required = required;
            Min = min;
            Max = max;
            NullMeansDefault = nullMeansDefault;
        }
    }

    // <summary>
    // One entry of the action-specification table: the artifact kinds its inputs
    // must have (or AnyInputKind), the input count range, the output kinds and count,
    // and the parameter specs.
    // </summary>
    public sealed class CadOpSpec
    {
        public string Name;
        /// <summary>
        /// Only used when AnyInputKind is false.
        /// </summary>
        public CadArtifactKind? InputKind;
        public int MinInputs;
        /// <summary>
        /// Together with MinInputs this bounds how many input artifacts the action accepts.
        /// </summary>
        public int MaxInputs;
        public bool AnyInputKind;
        public CadArtifactKind? OutputKind;
        public int OutputCount;
        public CadArtifactKind[] InputKinds;
        public CadArtifactKind[] OutputKinds;
        public CadParamSpec[] Params;
    }
}
