/*
 * Starts installed but stopped Garrobex services and keeps a text outcome for StatusForm.
 * MonitorStore reuses the same routine for its one service, sharing the maintenance lock but
 * keeping its own outcome.
 */
using Garrobex.Runtime;

namespace TorveRa;

internal static class ServiceMonitor
{
    public static string LastOutcome { get; private set; } = "Monitoramento ainda nao executado";

    public static Task EnsureRunningAsync() =>
        Task.Run(() => LastOutcome = EnsureRunning(DiagnosticsReader.Services));

    // Starts each installed and stopped service, unless another local maintenance holds the lock.
    internal static string EnsureRunning(params string[] names)
    {
        // The lock stays held through every query and start, so a save waiting in AcquireAsync
        // cannot copy files meanwhile.
        using var maintenance = RuntimeMaintenanceFile.TryAcquire();
        if (maintenance is null) return "Manutencao local em andamento";
        var started = names.Select(DiagnosticsReader.Query)
            .Where(service => service.Installed && !service.IsRunning)
            .Select(service => service.Name)
            .ToList();
        foreach (var name in started) DiagnosticsReader.RunServiceControl("start", name);
        // The message lists the services a start was issued for, not services confirmed running.
        return started.Count == 0 ? "Nenhum servico parado" : "Iniciados: " + string.Join(", ", started);
    }
}

internal static class MonitorStore
{
    public static string LastOutcome { get; private set; } = "Monitoramento ainda nao executado";

    public static Task EnsureRunningAsync() =>
        Task.Run(() => LastOutcome = ServiceMonitor.EnsureRunning("GarrobexMonitorStore"));
}
