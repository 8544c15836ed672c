using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Which catalog tools a remote reach may run, and how their input is read.
/// </summary>
public static class RemoteProfileToolPolicy
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Exec tools and native computer surfaces are never reachable remotely. A connected profile
    /// reaches only tools that declare remote profile availability.
    /// </summary>
    public static bool IsAvailable(ToolDescriptor tool, RemoteToolReach reach)
    {
        ArgumentNullException.ThrowIfNull(tool);
        if (tool.SideEffect == ToolSideEffect.Exec || tool.NativeComputerUseEnabled || tool.NativeComputerSession is not null)
            return false;
        return reach == RemoteToolReach.LocalAppControl || tool.RemoteProfileAvailable;
    }

    /// <summary>
    /// Validates the input against the tool's declared inputs and returns the typed value. An
    /// invalid input throws <see cref="JsonException"/>.
    /// </summary>
    public static object ReadInput(ToolDescriptor descriptor, JsonObject input, RemoteToolReach reach)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(input);
        if (!IsAvailable(descriptor, reach))
            throw new InvalidOperationException("This tool is not available to a remote caller.");
        return ToolDispatchPolicy.DeserializeValidated(input, descriptor, Json);
    }
}
