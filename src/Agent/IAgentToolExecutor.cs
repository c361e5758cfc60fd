using System.Collections.Generic;

namespace RhinoAIRender.Agent
{
    // A tool executor that says which tool names it handles and runs them against the pinned document.
    internal interface IAgentToolExecutor
    {
        bool CanHandle(string toolName);

        ToolResult Execute(string toolName, IDictionary<string, object> args, uint targetDocSerial);
    }
}
