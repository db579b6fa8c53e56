using System.Windows.Forms;

namespace TorveRa;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Needs at least two arguments, matches the flag ignoring case, and ignores any arguments
        // after the file path.
        if (args.Length >= 2 && args[0].Equals("--save-gestores-config", StringComparison.OrdinalIgnoreCase))
        {
            // This mode starts no message loop, so the save is awaited synchronously and its
            // integer result becomes the process exit code.
            Environment.ExitCode = DiagnosticsReader.SaveGestoresConnectionFromFileAsync(args[1]).GetAwaiter().GetResult();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext());
    }
}

internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Forms.Timer _tooltipTimer;
    private readonly System.Windows.Forms.Timer _monitorTimer;
    private StatusForm? _form;

    public TrayContext()
    {
        _notifyIcon = new NotifyIcon
        {
            Icon = GarrobexIcon.Load(),
            Text = "Garrobex One",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _notifyIcon.DoubleClick += (_, _) => OpenStatus();
        // The interval works out to 300,000 ms.
        _tooltipTimer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromMinutes(5).TotalMilliseconds };
        _tooltipTimer.Tick += async (_, _) => await RefreshTooltipAsync();
        _tooltipTimer.Start();
        _monitorTimer = new System.Windows.Forms.Timer { Interval = 15_000 };
        _monitorTimer.Tick += async (_, _) => await RunMonitoringAsync();
        _monitorTimer.Start();
        // Both tasks start right away, so the first results don't wait a full timer interval.
        _ = RefreshTooltipAsync();
        _ = RunMonitoringAsync();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => OpenStatus());
        menu.Items.Add("Atualizar", null, async (_, _) => await RefreshStatusAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => ExitThread());
        return menu;
    }

    private void OpenStatus()
    {
        if (_form is not null && !_form.IsDisposed)
        {
            _form.Show();
            _form.WindowState = FormWindowState.Normal;
            _form.Activate();
            _ = RefreshStatusAsync();
            return;
        }

        _form = new StatusForm();
        // A user close hides the window instead of disposing it, so OpenStatus can reuse it; other
        // close reasons let it close.
        _form.FormClosing += (_, args) =>
        {
            if (args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = true;
                _form.Hide();
            }
        };

        _form.Show();
        _ = RefreshStatusAsync();
    }

    private async Task RefreshStatusAsync()
    {
        // This is a no-op until the window has been opened.
        if (_form is null || _form.IsDisposed) return;
        _form.SetLoading();
        var snapshot = await DiagnosticsReader.ReadAsync();
        _form.SetSnapshot(snapshot);
        SetTooltip(snapshot);
    }

    private async Task RefreshTooltipAsync()
    {
        try
        {
            SetTooltip(await DiagnosticsReader.ReadQuickAsync());
        }
        catch
        {
            // Any failure of the quick read shows fallback tooltip text instead of the service
            // count.
            _notifyIcon.Text = "Garrobex One - diagnostico indisponivel";
        }
    }

    private async Task RunMonitoringAsync()
    {
        await ServiceMonitor.EnsureRunningAsync();
        await MonitorStore.EnsureRunningAsync();
        // The null check is needed because monitoring runs before any window exists.
        _form?.RefreshMonitoringStatus();
    }

    private void SetTooltip(DiagnosticSnapshot snapshot)
    {
        var running = snapshot.Services.Count(service => service.IsRunning);
        var installed = snapshot.Services.Count(service => service.Installed);
        var text = $"Garrobex One - {running}/{installed} servicos ativos";
        // Longer text is cut to its first 63 characters.
        _notifyIcon.Text = text.Length <= 63 ? text : text[..63];
    }

    /// <summary>
    /// Stopping the timers and hiding the icon first keeps the icon from lingering in the tray
    /// after exit.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _tooltipTimer.Stop();
        _tooltipTimer.Dispose();
        _monitorTimer.Stop();
        _monitorTimer.Dispose();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.ExitThreadCore();
    }
}
