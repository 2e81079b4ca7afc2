// The phone stand-in's clipboard part: device check, clipboard send/pull/ack, capabilities and the plan, and the
// phone user's copy, copy-image, lock/unlock and show commands. All state is in memory.
using System.Text;
using System.Text.Json;

namespace ClipboardElrato.Phone;

public sealed partial class PhoneStandIn
{
    private const int TextLimit = 4096, ImageLimit = 8 * 1024 * 1024;
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];

    /// <summary>The phone's clipboard item the PC has not confirmed yet; ids count up.</summary>
    private (string Id, string? Text, byte[]? Image)? _clip;
    private int _clips;
    private bool _locked;
    private string? _bleCentral;
    /// <summary>What the PC sent, as <c>show</c> prints it.</summary>
    private readonly List<string> _arrived = new();

    partial void AddClipboard()
    {
        _calls["device/check"] = (_, _) => Task.FromResult<object>(new { PhoneDeviceId = DeviceId });
        _calls["clipboard/send"] = (body, _) => Task.FromResult(Take(body));
        _calls["clipboard/pull"] = (_, _) =>
        {
            lock (_lock)
                return Task.FromResult<object>(_clip is (string id, var text, var image) ? new { ClipId = id, Text = text, ImagePng = image } : new object());
        };
        _calls["clipboard/ack"] = (body, _) => Task.FromResult(Confirm(RequiredField(body, "clip_id")));
        _calls["capabilities"] = (body, _) =>
        {
            lock (_lock) _bleCentral = RequiredField(body, "ble_central");
            return Task.FromResult<object>(new { });
        };
        // The free plan: one computer.
        _calls["plan"] = (_, _) =>
        {
            lock (_lock) return Task.FromResult<object>(new { IsPremium = false, ApprovedComputers = _tokens.Count, ComputerLimit = 1 });
        };

        _commands["copy"] = text => Copy(text, null);
        _commands["copy-image"] = file => File.Exists(file) ? Copy(null, File.ReadAllBytes(file)) : $"no such file: {file}";
        _commands["lock"] = _ => { lock (_lock) _locked = true; return "locked"; };
        _commands["unlock"] = _ => { lock (_lock) _locked = false; return "unlocked"; };
        _commands["show"] = _ =>
        {
            lock (_lock)
            {
                var files = Directory.GetFiles(Folder).Select(path => $"file: {Path.GetFileName(path)}");
                return string.Join('\n', _arrived.Concat(files).Append($"ble_central: {_bleCentral ?? "-"}"));
            }
        };
    }

    /// <summary>A text or PNG from the PC, refused as the phone app refuses it.</summary>
    private object Take(JsonElement body)
    {
        string line;
        if (Field(body, "image_png") is { } encoded)
        {
            byte[] png;
            try { png = Convert.FromBase64String(encoded); }
            catch (FormatException) { throw new PhoneError("CLIPBOARD_IMAGE_INVALID", "The image is not base64."); }
            if (png.Length > ImageLimit)
                throw new PhoneError("CLIPBOARD_IMAGE_TOO_LARGE", "Images over 8 MB are refused.", 413);
            if (!png.AsSpan().StartsWith(PngSignature))
                throw new PhoneError("CLIPBOARD_IMAGE_INVALID", "The image is not a PNG.");
            line = $"image: {png.Length} bytes";
        }
        else
        {
            string text = Field(body, "text") ?? "";
            if (text.Length == 0)
                throw new PhoneError("CLIPBOARD_EMPTY", "There is nothing to put on the clipboard.");
            if (Encoding.UTF8.GetByteCount(text) > TextLimit)
                throw new PhoneError("CLIPBOARD_TOO_LARGE", "Texts over 4,096 UTF-8 bytes are refused.", 413);
            if (text.Contains('\0'))
                throw new PhoneError("CLIPBOARD_CONTAINS_NUL", "The text contains a NUL character.");
            line = $"text: {text}";
        }
        lock (_lock)
        {
            _arrived.Add(line);
            return new { Disposition = _locked ? "locked" : "delivered" };
        }
    }

    /// <summary>The PC wrote clip <paramref name="id"/>; a newer copy stays pending.</summary>
    private object Confirm(string id)
    {
        lock (_lock)
        {
            if (_clip is not { } clip || !int.TryParse(id, out int number) || number < 1 || number > _clips)
                throw new PhoneError("CLIP_UNKNOWN", "No such clipboard item is pending.", 404);
            if (clip.Id != id)
                return new { Status = "clipboard_written_newer_pending" };
            _clip = null;
            return new { Status = "clipboard_written" };
        }
    }

    /// <summary>The phone's user copied a text or an image.</summary>
    private string Copy(string? text, byte[]? image)
    {
        if (string.IsNullOrEmpty(text) && image is null)
            return "nothing to copy";
        lock (_lock)
            _clip = ((++_clips).ToString(), text, image);
        return "copied";
    }
}
