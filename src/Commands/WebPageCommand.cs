/*
 * Two Rhino commands each open a fixed web page in the default browser through one shared helper,
 * which writes any launch failure to the Rhino command line instead of throwing.
 */
using System.Diagnostics;
using Rhino;
using Rhino.Commands;

namespace RhinoAIRender.Commands
{
    // Opens a web page in the default browser.
    internal static class WebLink
    {
        public static void Open(string url)
        {
            try
            {
                // UseShellExecute lets the operating system hand the URL to the default browser
                // rather than treating it as a program to run.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine($"[DesignToolbox] could not open {url}: {ex.Message}");
            }
        }
    }

    [System.Runtime.InteropServices.Guid("1D101E22-CE14-4829-AE86-DF6A8F7C52AE")]
    public class WebPageCommand : Command
    {
        public override string EnglishName => "AIWeb";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WebLink.Open("https://plugin-vendor.example/plugins/rhino-ai-render");
            // This is returned even when the browser failed to open, because Open catches and logs
            // the error.
            return Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("C227F0A4-C657-40DD-8FF7-7B4E748666EC")]
    public class LearnCommand : Command
    {
        public override string EnglishName => "AILearn";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WebLink.Open("https://plugin-vendor.example/ai-courses");
            return Result.Success;
        }
    }
}
