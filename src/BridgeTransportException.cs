using System;

namespace ControlDesk.Client;
/// <summary>
/// SafeMessage is the same text given to the base Exception, kept for display beside Code.
/// </summary>
internal sealed class BridgeTransportException(string code, string safeMessage)
    : Exception(safeMessage)
{
    public string Code { get; } = code;
    public string SafeMessage { get; } = safeMessage;
}
