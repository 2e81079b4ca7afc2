using ClipboardElrato.Core.Pairing;

namespace ClipboardElrato.Platform.Credentials;

/// <summary>Tokens in Windows Credential Manager, named with a prefix.</summary>
public sealed class WindowsCredentialVault(string prefix)
{
}

/// <summary>pairing.json and attempt.json in the storage folder; tokens in the vault by grant id.</summary>
public sealed class WindowsPairingStore(string? storageDirectory, WindowsCredentialVault vault) : IPairingStore
{
    public void ForgetOrphanedTokens() => throw new NotImplementedException();
    public PairedDevice? LoadPairing() => throw new NotImplementedException();
    public void SavePairing(PairedDevice device) => throw new NotImplementedException();
    public void DeletePairing() => throw new NotImplementedException();
    public PairingAttempt? LoadAttempt() => throw new NotImplementedException();
    public void SaveAttempt(PairingAttempt attempt) => throw new NotImplementedException();
    public void DeleteAttempt() => throw new NotImplementedException();
    public string? LoadToken(string grantId) => throw new NotImplementedException();
    public void SaveToken(string grantId, string token) => throw new NotImplementedException();
}
