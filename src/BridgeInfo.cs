using System.Reflection;

namespace ControlDesk.Client;
/// <summary>
/// Facts about this build: ClientVersion is the assembly's informational version as built.
/// </summary>
internal static class BridgeInfo
{
    public static string ClientVersion { get; } = typeof(BridgeInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
}
