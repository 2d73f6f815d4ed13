/*
 * Starts a built program under the dotnet host with extra environment variables and redirected
 * standard output. A test can then either read the lines while the program runs, or wait for it to
 * exit and take the exit code with the trimmed output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

/// <summary>Runs a built program as the larger tuning program does: dotnet PROGRAM.dll ARGS.</summary>
internal static class Child
{
    public static string Example(string name) => Path.Combine(AppContext.BaseDirectory, name);

    public static Process Start(string dll, IDictionary<string, string> environment, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Example(dll));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var pair in environment) info.Environment[pair.Key] = pair.Value;
        return Process.Start(info);
    }

    public static (int Code, string Output) Run(string dll, IDictionary<string, string> environment, params string[] args)
    {
        using var process = Start(dll, environment, args);
        // Reading to the end before WaitForExit keeps a child whose output fills the pipe from
        // blocking.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }
}
