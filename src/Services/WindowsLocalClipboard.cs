using ClipboardElrato.Platform.Clipboard;

namespace ClipboardElrato.App.Services;

/// <summary>Abstraction over WindowsClipboard so transport handlers stay testable.</summary>
public interface ILocalClipboard
{
    string ReadText();
    byte[] ReadImagePng();
    /// <summary>The paths of what is copied - empty when the clipboard holds no files.</summary>
    IReadOnlyList<string> ReadFileDrop() => [];
    void WriteText(string text);
    void WriteImage(byte[] png);
}

public sealed class WindowsLocalClipboard(WindowsClipboard clipboard) : ILocalClipboard
{
    public string ReadText() => clipboard.ReadText();
    public byte[] ReadImagePng() => clipboard.ReadImagePng();
    /// <summary>
    /// This replaces the interface's default empty list with the paths the Windows clipboard
    /// actually holds.
    /// </summary>
    public IReadOnlyList<string> ReadFileDrop() => clipboard.ReadFileDrop();
    public void WriteText(string text) => clipboard.WriteText(text);
    public void WriteImage(byte[] png) => clipboard.WriteImage(png);
}
