/*
 * Owns the tray icon. Its context menu and left click raise QuickAddRequested, OpenRequested and
 * QuitRequested for the app to handle, and it shows balloon notifications for smart alerts and for
 * a scheduled payday reminder. The NotifyIcon is created lazily and only after Start. A hidden
 * icon is made visible just for a balloon and then restored to the ShowsIcon choice.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using LanraVia.Core;

namespace LanraVia.Infrastructure;

public sealed class Notifier : IDisposable
{
    public static Notifier Shared { get; } = new();

    public event Action QuickAddRequested;
    public event Action OpenRequested;
    public event Action QuitRequested;

    private NotifyIcon icon;
    private DispatcherTimer salaryTimer;
    private DateTime? salaryDate;
    private bool isStarted;
    private bool isTemporarilyVisible;
    /// <summary>
    /// Tray preference; isTemporarilyVisible marks an icon shown only to carry a balloon.
    /// </summary>
    private bool showsIcon = true;

    public void Start(bool showsIcon)
    {
        this.showsIcon = showsIcon;
        isStarted = true;
        // Creation waits until the current dispatcher is idle.
        Dispatcher.CurrentDispatcher.BeginInvoke(() => EnsureIcon(), DispatcherPriority.ApplicationIdle);
    }

    private NotifyIcon EnsureIcon()
    {
        // Returns null before Start and after Dispose, so Show does nothing then.
        if (icon is not null || !isStarted) return icon;

        var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/LanraVia.ico"))?.Stream;
        icon = new NotifyIcon
        {
            Text = "LanraVia",
            Icon = iconStream is null ? SystemIcons.Application : new Icon(iconStream, SystemInformation.SmallIconSize),
            Visible = showsIcon,
            ContextMenuStrip = Menu()
        };
        icon.MouseClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left) QuickAddRequested?.Invoke();
        };
        icon.BalloonTipClicked += (_, _) =>
        {
            HideTemporaryIcon();
            OpenRequested?.Invoke();
        };
        icon.BalloonTipClosed += (_, _) => HideTemporaryIcon();
        return icon;
    }

    private ContextMenuStrip Menu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(L.T("Apri LanraVia"), null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add(L.T("Nuovo movimento"), null, (_, _) => QuickAddRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("Esci da LanraVia"), null, (_, _) => QuitRequested?.Invoke());
        return menu;
    }

    public bool ShowsIcon
    {
        get => showsIcon;
        set
        {
            showsIcon = value;
            // Clearing the flag stops a later balloon close from overriding the value just set.
            isTemporarilyVisible = false;
            if (icon is not null) icon.Visible = value;
        }
    }

    public void ScheduleSalary(DateTime? date)
    {
        salaryDate = date;
        // Any earlier schedule is cancelled first, and a null date leaves it cancelled.
        salaryTimer?.Stop();

        if (date is null || System.Windows.Application.Current is null) return;
        salaryTimer ??= new DispatcherTimer(DispatcherPriority.Background, System.Windows.Application.Current.Dispatcher);
        // Removing before adding keeps exactly one handler on the reused timer across repeated
        // calls.
        salaryTimer.Tick -= SalaryTick;
        salaryTimer.Tick += SalaryTick;
        salaryTimer.Interval = Clamp(date.Value - DateTime.Now);
        salaryTimer.Start();
    }

    /// Una data nel passato darebbe intervallo zero, quindi il timer girerebbe a vuoto finché non si
    /// cambia giorno: minimo un secondo. Oltre l'ora non serve: il tick tiene il timer vivo da sé.
    private static TimeSpan Clamp(TimeSpan wait) =>
        wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1) : wait;

    private void SalaryTick(object sender, EventArgs args)
    {
        if (salaryDate is not { } date) return;
        if (DateTime.Now < date)
        {
            // Example: with the date three hours ahead, ticks come after one and two hours and
            // re-clamp each time; the third tick, set to the remaining hour, finds the date
            // reached.
            salaryTimer.Interval = Clamp(date - DateTime.Now);
            return;
        }

        // One-shot: the timer stops and the date clears, so the reminder fires once per
        // ScheduleSalary call.
        salaryTimer.Stop();
        salaryDate = null;
        Show(L.T("È il giorno dello stipendio"), L.T("Registra lo stipendio in LanraVia: l'importo dell'ultimo è già pronto."));
    }

    public void Notify(IReadOnlyList<SmartAlert> alerts)
    {
        if (alerts.Count == 0) return;
        // One alert shows its own title and message; several are merged into one balloon with a
        // count title and their titles joined by a middle dot.
        if (alerts.Count == 1) Show(alerts[0].Title, alerts[0].Message);
        else Show(L.F("LanraVia: %lld nuovi avvisi", alerts.Count), string.Join(" · ", alerts.Select(alert => alert.Title)));
    }

    private void Show(string title, string message)
    {
        var notifyIcon = EnsureIcon();
        if (notifyIcon is null) return;
        // The balloon belongs to the tray icon, so a hidden icon is shown for now and restored by
        // HideTemporaryIcon when the balloon is clicked or closed.
        if (!notifyIcon.Visible)
        {
            notifyIcon.Visible = true;
            isTemporarilyVisible = true;
        }

        notifyIcon.ShowBalloonTip(10000, title, message, ToolTipIcon.Info);
    }

    private void HideTemporaryIcon()
    {
        if (!isTemporarilyVisible || icon is null) return;
        isTemporarilyVisible = false;
        icon.Visible = showsIcon;
    }

    public void Dispose()
    {
        salaryTimer?.Stop();
        // Clearing isStarted keeps EnsureIcon from recreating the icon after disposal.
        isStarted = false;
        if (icon is null) return;
        icon.Visible = false;
        icon.Dispose();
        icon = null;
    }
}
