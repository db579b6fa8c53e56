/*
 * Shows the service states and issues of a DiagnosticSnapshot in a filling label, and the last
 * monitoring outcomes in a bottom label. Callers set the snapshot, and they must call
 * RefreshMonitoringStatus again to show newer outcomes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorveRa;

internal sealed class StatusForm : Form
{
    private readonly Label _diagnostics = new() { Dock = DockStyle.Fill };
    private readonly Label _monitoring = new() { Dock = DockStyle.Bottom, Height = 48 };

    public StatusForm()
    {
        Text = "Garrobex One";
        Icon = GarrobexIcon.Load();
        ClientSize = new Size(420, 220);
        Padding = new Padding(12);
        // This label is added before the bottom label, so docking lays out the bottom label first
        // and this one fills the rest; the tests also read it as Controls[0].
        Controls.Add(_diagnostics);
        Controls.Add(_monitoring);
        RefreshMonitoringStatus();
    }

    public void SetLoading() => _diagnostics.Text = "Carregando diagnostico...";

    public void SetSnapshot(DiagnosticSnapshot snapshot)
    {
        var services = snapshot.Services.Select(service =>
            $"{service.Name}: {(!service.Installed ? "nao instalado" : service.IsRunning ? "ativo" : "parado")}");
        _diagnostics.Text = string.Join(Environment.NewLine, services.Concat(snapshot.Issues));
    }

    public void RefreshMonitoringStatus() =>
        _monitoring.Text = $"Servicos: {ServiceMonitor.LastOutcome}{Environment.NewLine}Monitor store: {MonitorStore.LastOutcome}";
}

internal static class GarrobexIcon
{
    public static Icon Load()
    {
        using var stream = typeof(GarrobexIcon).Assembly.GetManifestResourceStream("TorveRa.Garrobex.ico")!;
        return new Icon(stream);
    }
}
