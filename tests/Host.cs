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

    // Commands are separated by "; ".
    internal string Run(string script, string args = "") => Output(Start(script, args));

    // What each "state" command answered, in order.
    internal static List<string> States(string output)
    {
        var lines = output.Split('\n');
        return lines.Skip(1).Where((_, i) => lines[i] == "> state").ToList();
    }
}
