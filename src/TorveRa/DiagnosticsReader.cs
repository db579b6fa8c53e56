/*
 * Reads the state of the three Garrobex services through sc.exe and checks the local token files
 * in the shared data folder, returning both as a DiagnosticSnapshot built on the thread pool;
 * ReadQuickAsync leaves out the file checks. SaveGestoresConnectionFromFileAsync copies a
 * validated connection file into that folder under the maintenance lock, so it waits while a
 * monitoring run holds the lock.
 */
using System.Diagnostics;
using Garrobex.Runtime;
using TalneLor.Runtime;

namespace TorveRa;

internal sealed record ServiceState(string Name, bool Installed, bool IsRunning);

internal sealed record DiagnosticSnapshot(IReadOnlyList<ServiceState> Services, IReadOnlyList<string> Issues);

internal static class DiagnosticsReader
{
    internal static readonly string[] Services = { "GarrobexEngine", "GarrobexCore", "GarrobexGestores" };

    internal static readonly string DataFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex");

    public static Task<DiagnosticSnapshot> ReadQuickAsync() =>
        Task.Run(() => new DiagnosticSnapshot(Services.Select(Query).ToList(), Array.Empty<string>()));

    public static Task<DiagnosticSnapshot> ReadAsync() => Task.Run(() =>
    {
        // activation.json is inspected at its root, and core.json at Core.Token.
        var issues = new[]
        {
            LocalTokenPresence.Issue(LocalTokenPresence.Inspect(Path.Combine(DataFolder, "activation.json")), engine: true),
            LocalTokenPresence.Issue(LocalTokenPresence.Inspect(Path.Combine(DataFolder, "core.json"), "Core", "Token"), engine: false)
        };
        // Empty issue texts are dropped, so a check that finds nothing wrong adds nothing.
        return new DiagnosticSnapshot(Services.Select(Query).ToList(), issues.Where(issue => issue.Length > 0).ToList());
    });

    public static async Task<int> SaveGestoresConnectionFromFileAsync(string file)
    {
        var status = LocalTokenPresence.Inspect(file, "ConnectionStrings", "Gestores");
        // Any status other than Present is returned as an int without touching the target.
        if (status != TokenFileStatus.Present) return (int)status;
        // Waits up to five minutes for the lock, and a TimeoutException propagates to the caller.
        using (await RuntimeMaintenanceFile.AcquireAsync(CancellationToken.None))
        {
            Directory.CreateDirectory(DataFolder);
            File.Copy(file, Path.Combine(DataFolder, "gestores.json"), overwrite: true);
        }
        return 0;
    }

    internal static ServiceState Query(string name)
    {
        var output = RunServiceControl("query", name);
        // Any output without 1060 counts as installed, including empty output.
        var installed = !output.Contains("1060");
        return new ServiceState(name, installed, installed && output.Contains("RUNNING"));
    }

    // Windows' own sc.exe, since ServiceController is not implemented under Mono.
    internal static string RunServiceControl(string command, string name)
    {
        var startInfo = new ProcessStartInfo("sc.exe", $"{command} {name}")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(startInfo)!;
        // Reading to the end before WaitForExit keeps a full output pipe from blocking the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
