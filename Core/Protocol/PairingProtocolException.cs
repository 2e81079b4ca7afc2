namespace ClipboardElrato.Core.Protocol;

/// <summary>The phone refused a pairing call with a code.</summary>
public sealed class PairingProtocolException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
}
