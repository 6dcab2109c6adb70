// The start: plays the POS host and the plugin loader, then takes the cashier's typed commands.
// Options: --data <folder> (default ./data), --terminal <file> (default terminal.json beside the
// program), --plugin <PluginInstance.dll> (default: the plugin project's build output).
using System.Text;
using PosHost;

Console.OutputEncoding = Encoding.UTF8;
string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

var host = Host.Start(
    Option("--data", "data"),
    Option("--terminal", Path.Combine(AppContext.BaseDirectory, "terminal.json")),
    Option("--plugin", Loader.DefaultPluginPath),
    Path.Combine(AppContext.BaseDirectory, "Bindl.Config.json"));
Console.WriteLine("[HOST] ready; type help for the commands");
string? line;
while ((line = Console.ReadLine()) != null && host.Execute(line))
{
}
if (line == null)
    host.Execute("quit");
