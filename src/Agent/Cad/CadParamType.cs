namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// JSON type of an op parameter, checked by CadPlanValidator.ValidateParams.
    /// NumberArray4 is an [x0, y0, x1, y1] box (clip_bbox); ObjectArray is a list of objects
    /// (classes).
    /// </summary>
    public enum CadParamType
    {
        Bool,
        Number,
        NumberArray4,
        Object,
        ObjectArray,
        String,
        StringArray
    }
}
