using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

/// <summary>Runs the host as a player runs it, in a folder of its own, with the plug-ins it finds beside it.</summary>
internal static class Host
{
    internal static string NewFolder() => Directory.CreateTempSubdirectory("sortingtweaks-").FullName;

    internal static string ConfigFile(string folder, string name) => Path.Combine(folder, "BepInEx", "config", name);

    /// <summary>What the host printed: first the loading, then one frame for each action.</summary>
    internal static string[] Run(string folder, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using Process host = Process.Start(start);
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Equal(0, host.ExitCode);
        return output.Split("\n> ");
    }

    /// <summary>The rest of the frame's line that starts with the label, or null.</summary>
    internal static string Line(string frame, string label)
    {
        Match match = Regex.Match(frame, "^" + label + ": (.*)$", RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.TrimEnd() : null;
    }
}
