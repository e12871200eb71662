// Stand-in for SheetCore's update server (updates.example/download/), which can't be reached here:
// serves a signed latest.json for the entry "SheetCore-Linux", file key "deb", and the package.
// Usage: dotnet run --project stubs/UpdateServer -- <package file> <version> [port] [label] [commit]
// Then start the program with SHEETCORE_UPDATE_URL set to the address it prints.
using SheetCore.Stubs;

if (args.Length < 2)
{
    Console.Error.WriteLine("Aufruf: UpdateServer <Paketdatei> <Version> [Port] [Label] [Commit]");
    return 2;
}
var port = args.Length > 2 ? int.Parse(args[2]) : 5080;
using var host = new UpdateServerHost();
var url = host.Start(args[0], args[1], port,
    args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : null);
Console.WriteLine($"Update-Server-Stellvertreter bereit: SHEETCORE_UPDATE_URL={url}");
Console.WriteLine("Beenden mit Strg+C.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
