using System.Diagnostics;

namespace ForgeEmote.Tests;

// Runs the host program as a player does: a copy of its folder (the mod's data folder), with the
// given files written into it, and a piped script.
internal sealed class Host
{
    private static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0"));

    internal readonly string Folder = Directory.CreateTempSubdirectory("forgeemote").FullName;

    internal Host(params (string Path, string Text)[] files)
    {
        foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(Folder, Path.GetRelativePath(Built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path))!);
            File.WriteAllText(Path.Combine(Folder, path), text);
        }
    }

    internal Process Start(string script, string args = "")
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(Folder, "ForgeEmote.Host.dll") + " " + args)
        { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        process.StandardInput.Write(script.Replace("; ", "\n") + "\n");
        process.StandardInput.Close();
        return process;
    }

    internal static string Output(Process process)
    {
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    // Players on this machine: the first host listens and the others join it, each with its own
    // script; returns what each printed.
    internal static string[] Meet(params (Host Host, string Script, string Args)[] players)
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var processes = players.Select((player, i) =>
        {
            var process = player.Host.Start(player.Script, player.Args + " --lookup " + (i + 1) + (i == 0 ? " --listen " : " --join 127.0.0.1:") + port);
            // The first line shows the host is listening or has joined.
            return (process, First: process.StandardOutput.ReadLine() + "\n");
        }).ToList();
        return processes.Select(p => p.First + Output(p.process)).ToArray();
    }

    // Commands are separated by "; ".
    internal string Run(string script, string args = "") => Output(Start(script, args));

    // What each "state" command answered, in order.
    internal static List<string> States(string output)
    {
        var lines = output.Split('\n');
        return lines.Skip(1).Where((_, i) => lines[i] == "> state").ToList();
    }
}
