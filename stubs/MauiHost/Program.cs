// Stand-in for the phone: starts the app in this console and shows its pages as text.
// Usage: dotnet run --project stubs/MauiHost -- --data DIR
using System.Text;
using MauiHost;

Console.OutputEncoding = Encoding.UTF8;
var at = Array.IndexOf(args, "--data");
var dataDir = at >= 0 && at + 1 < args.Length ? args[at + 1] : Path.Combine(Environment.CurrentDirectory, "phone-data");

var host = new PhoneHost(dataDir, Console.In, Console.Out);
host.Start();
Console.WriteLine(host.Screen());
while (Console.In.ReadLine() is { } line && host.Run(line))
    Console.WriteLine(host.Screen());
