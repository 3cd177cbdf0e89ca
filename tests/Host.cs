using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Runs the start (example/) as its own process in a fresh folder, as a player would: the given
/// settings file, then the commands on standard input; returns what it printed.
/// </summary>
public static class Host
{
    public static string Run(string commands, string settings = null, int seed = 1, string dir = null)
    {
        dir ??= Directory.CreateTempSubdirectory("sodrel").FullName;
        if (settings != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "modder.sod.relaciones.cfg"), settings);
        }
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Example.Program).Assembly.Location}\" --seed {seed}")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(start);
        p.StandardInput.Write(commands.Replace("; ", "\n").Replace(";", "\n") + "\n");
        p.StandardInput.Close();
        var stderr = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "the host did not end");
        Assert.True(p.ExitCode == 0, output + stderr.Result);
        return output;
    }

    /// <summary>Settings for a run: the defaults with LogDetallado, PanelConfianza and TeclasDePrueba as given.</summary>
    public static string Settings(bool log = true, bool panel = false, bool keys = false, string extra = "") =>
        $"[Depuración]\nLogDetallado = {log}\nPanelConfianza = {panel}\nTeclasDePrueba = {keys}\n{extra}";

    /// <summary>The lines printed after the nth echo of the given command (up to the next command).</summary>
    public static string After(string output, string command, int nth = 1)
    {
        int i = -1;
        for (int k = 0; k < nth; k++) i = output.IndexOf("> " + command + "\n", i + 1, StringComparison.Ordinal);
        Assert.True(i >= 0, "no command " + command + " in:\n" + output);
        var rest = "\n" + output[(i + command.Length + 3)..];
        int next = rest.IndexOf("\n> ", StringComparison.Ordinal);
        return (next < 0 ? rest : rest[..(next + 1)])[1..];
    }
}
