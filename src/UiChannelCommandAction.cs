/*
 * Three named actions, Show, Prod and Beta, numbered 0 to 2.
 */
namespace RhinoAIRender
{
    public enum UiChannelCommandAction
    {
        Show,
        Prod,
        Beta
    }
}
