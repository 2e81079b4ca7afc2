// The phone stand-in's console: start it, then type the phone user's commands (see README).
using ClipboardElrato.Phone;

int port = 48620;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port")
        port = int.Parse(args[i + 1]);
}
await using var phone = await PhoneStandIn.StartAsync(port);
using var advertising = args.Contains("--advertise") ? phone.Advertise() : null;
Console.WriteLine($"phone listening on https://127.0.0.1:{phone.Port}");
Console.WriteLine($"fingerprint: {phone.Fingerprint}");
Console.WriteLine($"connection number: {phone.ConnectionNumber}");
Console.WriteLine($"bluetooth frames on 127.0.0.1:{phone.BluetoothPort}");
while (Console.ReadLine() is { } line)
    Console.WriteLine(phone.Run(line));
