// Stand-in for the Eto platform's application handler: AsyncInvoke and Invoke go to the host's UI thread.
using System.Diagnostics;
using Eto.Forms;

namespace EtoPlatform;

public sealed class StandInApplicationHandler : Eto.WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
{
    private readonly StandInPlatform _platform;

    public StandInApplicationHandler(StandInPlatform platform) { _platform = platform; }

    // Thread-safe: the host's post hook queues the action for its UI loop.
    public void AsyncInvoke(Action action) => _platform.Post(action);

    public void Invoke(Action action) => _platform.OnUiThread<object>(() => { action(); return null; });

    // The host runs the UI loop; the plug-in never calls Run or Quit.
    public void Run() => throw new NotSupportedException("the host program runs the UI loop");
    public void RunIteration() { }
    public void Quit() { }
    public bool QuitIsSupported => false;
    public void Attach(object context) { }
    public void OnMainFormChanged() { }
    public void Restart() { }

    public void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { _platform.WriteLine("could not open " + url + ": " + ex.Message); }
    }

    public Keys CommonModifier => Keys.Control;
    public Keys AlternateModifier => Keys.Alt;
    public string BadgeLabel { get; set; }
    public bool IsActive => true;
    public Theme Theme { get; set; }

    public override void AttachEvent(string id) { }
}
