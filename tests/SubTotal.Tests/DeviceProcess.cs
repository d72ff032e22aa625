using System.Diagnostics;

namespace SubTotal.Tests;

/// <summary>
/// Starts the app on the console device in a process of its own, so each start begins with fresh
/// static state as a real app start does, feeds it commands and returns what it printed.
/// </summary>
static class DeviceProcess
{
    internal static readonly string HostDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../stubs/AndroidHost/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/AndroidHost.dll"));

    public static string Run(string dataDir, params string[] commands) => RunWith([], dataDir, commands);

    /// <summary>Run with more device options (--cloud URL).</summary>
    public static string RunWith(string[] options, string dataDir, params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", [HostDll, "--data", dataDir, .. options])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(HostDll)!
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        foreach (var command in commands)
            process.StandardInput.WriteLine(command);
        process.StandardInput.WriteLine("quit");
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "the device did not quit");
        return output.Result + errors.Result;
    }

    public static string NewDataDir() => Directory.CreateTempSubdirectory("subtotal-").FullName;
}
