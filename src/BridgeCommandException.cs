using System;

namespace ControlDesk.Client;
/// <summary>
/// Failure of a bridge command, carrying a short machine-readable Code beside the message.
/// </summary>
internal sealed class BridgeCommandException(string code, string message)
    : Exception(message) { public string Code { get; } = code; }
