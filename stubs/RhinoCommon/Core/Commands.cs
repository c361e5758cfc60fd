// Stand-in for RhinoCommon's Rhino.Commands: commands the host runs by their English name.
namespace Rhino.Commands
{
    /// <summary>
    /// Rhino's Result also has UnknownCommand, CancelModelessDialog and ExitRhino.
    /// </summary>
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1
    }

    public abstract class Command
    {
        protected Command()
        {
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.EnterCommand();
            try { return RunCommand(doc, mode); }
            finally { RhinoApp.LeaveCommand(); }
        }
    }
}
