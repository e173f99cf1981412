/*
 * Starts the WPF application by creating and showing the main window, then registers for Windows
 * App SDK notifications and hands each notification's argument to that window. It does this both
 * for clicks made while the program runs and for a click that launched it. NotificationsReady is
 * set only after registration succeeds, and OnExit unregisters only in that case. The autostart
 * methods read and write the current user's Run registry value and report the resulting state back
 * to the window.
 */
using System.Windows;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;

namespace TaskReminder;

public partial class App : Application
{
    /// <summary>
    /// Per-user Run key. Windows launches the command stored in each of its values when the user
    /// signs in.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "TaskReminder";

    /// <summary>
    /// Assigned in OnStartup before registration, so dispatching to the window and reporting
    /// autostart state both rely on OnStartup having run.
    /// </summary>
    private MainWindow _window = null!;

    /// <summary>
    /// True only after the notification registration succeeded. ReminderTimer_Tick sends nothing
    /// while it is false.
    /// </summary>
    public bool NotificationsReady { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _window = new MainWindow();
        MainWindow = _window;
        _window.Show();

        try
        {
            // The handler is attached before Register, so it is already in place once clicks can
            // be delivered.
            AppNotificationManager.Default.NotificationInvoked += Notification_Invoked;
            AppNotificationManager.Default.Register();
            NotificationsReady = true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Nie udało się zarejestrować powiadomień. Przypomnienia są wyłączone.\n\n" + exception.Message,
                "Błąd TaskReminder",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Returning here also skips the launch check below, so a notification that started the
            // process is ignored.
            return;
        }

        // A click on one of the program's notifications may be what started it.
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        if (activation.Kind == ExtendedActivationKind.AppNotification &&
            activation.Data is AppNotificationActivatedEventArgs notification)
        {
            DispatchNotificationAction(notification.Argument);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (NotificationsReady)
            AppNotificationManager.Default.Unregister();

        base.OnExit(e);
    }

    /// <summary>
    /// Raised off the UI thread, so the action is handed to the window's Dispatcher.
    /// </summary>
    private void Notification_Invoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        DispatchNotificationAction(args.Argument);
    }

    private void DispatchNotificationAction(string argument)
    {
        // BeginInvoke only queues the call. When it is reached from OnStartup, the action runs
        // after startup returns.
        _window.Dispatcher.BeginInvoke(() => _window.ProcessNotificationAction(argument));
    }

    public bool GetAutoStartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A missing Run key and a missing value both read as disabled. Any value stored under the
        // name counts as enabled.
        return key?.GetValue(RunValueName) is not null;
    }

    /// <summary>
    /// Writes or removes the Run entry, then shows the state read back from the registry.
    /// </summary>
    public void SetAutoStartEnabled(bool enabled)
    {
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                    key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
                else
                    key.DeleteValue(RunValueName, false);
            }

            _window.SetAutoStartControlState(GetAutoStartEnabled());
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Nie udało się zmienić ustawienia autostartu.\n\n" + exception.Message,
                "Błąd TaskReminder",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Passes null instead of a read-back state, because the change failed.
            _window.SetAutoStartControlState(null);
        }
    }
}
