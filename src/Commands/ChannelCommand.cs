using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoAIRender.UI;

namespace RhinoAIRender.Commands
{
    // Switches DesignToolbox between its UI channels:
    //
    //   * "Prod" - the stable release address.
    //   * "Beta" - the staging address for versions still under validation.
    //
    // The choice is stored as the "ui_channel" string setting. If the panel is already
    // open when the switch happens, the command reloads it on the spot when possible;
    // otherwise it says so.
    //
    // A non-empty agentUiUrl override file still replaces the channel's address, so the
    // command reports that state instead of implying the switch took effect.

    [System.Runtime.InteropServices.Guid("16E1B79F-DFBA-4B1B-9841-91B34CAD8DBD")]
    public class ChannelCommand : Command
    {
        public override string EnglishName => "DesignToolboxChannel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetOption go = new GetOption();
            go.SetCommandPrompt("DesignToolbox UI channel (current: " + Config.UiChannelState.Channel + ")");
            go.AddOption("Prod");
            go.AddOption("Beta");
            // "Show" is the same as accepting the default answer: it reports the state and
            // changes nothing.
            go.AddOption("Show");
            // Lets a bare Enter return Nothing, which is handled below as Show.
            go.AcceptNothing(true);

            GetResult getResult = go.Get();
            if (getResult == GetResult.Cancel)
                return Result.Cancel;

            UiChannelCommandAction action = UiChannelCommandAction.Show;
            if (getResult == GetResult.Option)
            {
                CommandLineOption option = go.Option();
                // The option's English name must map to a known action; an unmapped name fails
                // instead of falling back to Show.
                if (option == null || !UiChannel.TryParseCommandOption(option.EnglishName, out action))
                    return Result.Failure;
            }
            else if (getResult != GetResult.Nothing)
            {
                // Any result other than an option or an empty Enter, such as a typed number or
                // point, ends the command as cancelled and saves nothing.
                return Result.Cancel;
            }

            if (action == UiChannelCommandAction.Show)
            {
                Echo(Config.UiChannelState);
                return Result.Success;
            }

            // Only Beta maps to "beta"; Prod, the one other action left after Show, is stored as
            // "prod".
            string requested = action == UiChannelCommandAction.Beta
                ? "beta"
                : "prod";

            RhinoAIRenderPlugin plugin = RhinoAIRenderPlugin.Instance;
            // Checked before anything is saved, so no setting is written when the plugin is not
            // loaded.
            if (plugin == null)
            {
                RhinoApp.WriteLine("[DesignToolbox] Plugin not loaded; channel not changed.");
                return Result.Failure;
            }

            try
            {
                // The setting is saved before the channel is re-resolved, so a failed save leaves
                // both the stored value and the active address as they were.
                plugin.Settings.SetString("ui_channel", requested);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[DesignToolbox] Failed to save UI channel: " + ex.Message);
                return Result.Failure;
            }

            // Re-resolve now so the echo reflects the outcome of the change itself.
            UiChannelResolution resolved = Config.ApplyUiChannelSetting(requested);
            RhinoApp.WriteLine("[DesignToolbox] UI channel set to " + requested + ".");
            Echo(resolved);

            AgentWebPanel panel = AgentWebCommand.CurrentPanel;
            if (panel == null)
            {
                RhinoApp.WriteLine("[DesignToolbox] Panel not open; the new channel applies the next "
                    + "time it opens.");
            }
            else if (resolved.Source == UiChannelSource.OverrideFile)
            {
                // State the real answer rather than implying the switch took effect.
                // Reloading would not change the address anyway.
                RhinoApp.WriteLine("[DesignToolbox] agentUiUrl override file is in effect; panel address "
                    + "unchanged.");
            }
            else
            {
                // A false result leaves the setting saved and the command still returns Success;
                // only the panel keeps its old address until it next opens.
                bool reloaded = panel.ReloadAgentUi();
                RhinoApp.WriteLine(reloaded
                    ? "[DesignToolbox] Panel reloaded."
                    : "[DesignToolbox] Panel could not be reloaded now; the new channel applies the "
                      + "next time it opens.");
            }

            return Result.Success;
        }

        private static void Echo(UiChannelResolution state)
        {
            RhinoApp.WriteLine("[DesignToolbox] UI channel: " + state.Channel + " (source: "
                + UiChannel.DescribeSource(state.Source) + ")");
            RhinoApp.WriteLine("[DesignToolbox] UI address: " + state.Url);
        }
    }
}
