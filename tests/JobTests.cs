/*
 * Tests diagnostics, token file inspection, the Gestores copy, lock cancellation, monitoring and
 * the status form against the real data folder and lock file. Service states come from a temporary
 * folder named by SC_SERVICES, with one file per service whose content is its state, so a service
 * without a file reads as not installed.
 */
using Garrobex.Runtime;
using TalneLor.Runtime;
using TorveRa;
using Xunit;

// The tests share the data folder, the maintenance lock and $SC_SERVICES.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    private static string ServicesFolder(params (string Name, string State)[] services)
    {
        // A fresh folder for each call keeps out states from earlier tests, and SC_SERVICES stays
        // set for later tests.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var (name, state) in services) File.WriteAllText(Path.Combine(folder, name), state);
        Environment.SetEnvironmentVariable("SC_SERVICES", folder);
        return folder;
    }

    private static string TempFile(string content)
    {
        // GetTempFileName creates the file empty, and the missing-file case deletes it again.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task ReadAsync_ReportsServiceStatesAndLocalFileIssues()
    {
        ServicesFolder(("GarrobexEngine", "RUNNING"), ("GarrobexCore", "STOPPED"));
        // No activation.json is written, so the real data folder must lack that file for its issue
        // to appear; the valid core.json yields an empty issue, which is dropped.
        Directory.CreateDirectory(DiagnosticsReader.DataFolder);
        File.WriteAllText(Path.Combine(DiagnosticsReader.DataFolder, "core.json"), "{\"Core\":{\"Token\":\"core-token\"}}");

        var snapshot = await DiagnosticsReader.ReadAsync();

        Assert.Equal(new[]
        {
            new ServiceState("GarrobexEngine", true, true),
            new ServiceState("GarrobexCore", true, false),
            new ServiceState("GarrobexGestores", false, false)
        }, snapshot.Services);
        Assert.Equal(new[] { "Arquivo de ativacao nao encontrado" }, snapshot.Issues);
    }

    [Theory]
    [InlineData("\"value\"", TokenFileStatus.Present)]
    [InlineData("null", TokenFileStatus.MissingToken)]
    [InlineData("\"  \"", TokenFileStatus.MissingToken)]
    [InlineData("{\"Core\":5}", TokenFileStatus.InvalidJson, "Core", "Token")]
    [InlineData("not json", TokenFileStatus.InvalidJson)]
    [InlineData("large", TokenFileStatus.TooLarge)]
    [InlineData(null, TokenFileStatus.MissingFile)]
    public void Inspect_ReportsEachStatus(string? content, TokenFileStatus expected, params string[] fields)
    {
        // 1,048,577 spaces is 1024 × 1024 + 1 and must report TooLarge; null content writes an
        // empty file, which is then deleted.
        var path = TempFile(content == "large" ? new string(' ', 1_048_577) : content ?? "");
        if (content is null) File.Delete(path);

        Assert.Equal(expected, LocalTokenPresence.Inspect(path, fields));
    }

    [Fact]
    public async Task SaveGestoresConfig_CopiesOnlyAFileWithTheConnection()
    {
        var target = Path.Combine(DiagnosticsReader.DataFolder, "gestores.json");
        var good = "{\"ConnectionStrings\":{\"Gestores\":\"Server=localhost;Database=gestores\"}}";

        Assert.Equal(0, await DiagnosticsReader.SaveGestoresConnectionFromFileAsync(TempFile(good)));
        Assert.Equal(good, File.ReadAllText(target));
        // A file lacking Gestores returns 2 and must leave the copy from the good file unchanged.
        Assert.Equal(2, await DiagnosticsReader.SaveGestoresConnectionFromFileAsync(TempFile("{\"ConnectionStrings\":{}}")));
        Assert.Equal(good, File.ReadAllText(target));
    }

    [Fact]
    public async Task AcquireAsync_ThrowsWhenCancelled()
    {
        // A pre-cancelled token throws before any lock attempt.
        await Assert.ThrowsAsync<OperationCanceledException>(() => RuntimeMaintenanceFile.AcquireAsync(new CancellationToken(true)));
    }

    [Fact]
    public async Task Monitoring_StartsStoppedServicesUnlessMaintenanceHoldsTheLock()
    {
        var folder = ServicesFolder(("GarrobexCore", "STOPPED"), ("GarrobexMonitorStore", "STOPPED"));

        await ServiceMonitor.EnsureRunningAsync();
        await MonitorStore.EnsureRunningAsync();
        Assert.Equal("RUNNING", File.ReadAllText(Path.Combine(folder, "GarrobexCore")).Trim());
        Assert.Equal("RUNNING", File.ReadAllText(Path.Combine(folder, "GarrobexMonitorStore")).Trim());

        // Stopping the service again and holding the lock must make ServiceMonitor skip the start.
        File.WriteAllText(Path.Combine(folder, "GarrobexCore"), "STOPPED");
        using (RuntimeMaintenanceFile.TryAcquire()) await ServiceMonitor.EnsureRunningAsync();
        // There is no Trim here because the test wrote this text itself.
        Assert.Equal("STOPPED", File.ReadAllText(Path.Combine(folder, "GarrobexCore")));
    }

    [Fact]
    public void StatusForm_ShowsEachStateAndIssue()
    {
        using var form = new StatusForm();
        form.SetSnapshot(new DiagnosticSnapshot(new[]
        {
            new ServiceState("GarrobexEngine", true, true),
            new ServiceState("GarrobexCore", true, false),
            new ServiceState("GarrobexGestores", false, false)
        }, new[] { "Arquivo de ativacao nao encontrado" }));

        // Index 0 is the diagnostics label because it was added first.
        var text = form.Controls[0].Text;
        Assert.Contains("GarrobexEngine: ativo", text);
        Assert.Contains("GarrobexCore: parado", text);
        Assert.Contains("GarrobexGestores: nao instalado", text);
        Assert.Contains("Arquivo de ativacao nao encontrado", text);
    }
}
