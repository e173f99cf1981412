/*
 * Reacts to toast notification arguments for a task and holds the data types the reminder window
 * works with. ProcessNotificationAction reads "action" and "taskId" through ReadArgument, finds
 * the matching entry in _tasks, and then completes it, snoozes it through SetNextReminder, or
 * brings the window forward. TaskEntry raises change notifications for its own properties and for
 * the display texts that depend on them. RecurrenceCalculator lazily lists the deadlines of a
 * repeating task up to a limit.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Shell;
using System.Windows.Interop;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace TaskReminder;

public partial class MainWindow : Window
{
    public void ProcessNotificationAction(string argument)
    {
        string? action = ReadArgument(argument, "action");
        // A missing taskId makes ReadArgument return null, and TryParse then fails, so malformed
        // arguments are ignored without any message. The invariant culture keeps parsing
        // independent of the user's locale.
        if (!long.TryParse(ReadArgument(argument, "taskId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long taskId))
        {
            return;
        }

        // A notification for a task that is no longer in the list finds nothing and is dropped.
        var task = _tasks.FirstOrDefault(t => t.Id == taskId);
        if (task is null)
        {
            return;
        }

        // An absent or unknown action matches none of the branches, so the method does nothing.
        if (action == "complete")
        {
            if (!task.IsCompleted)
            {
                task.IsCompleted = true;
            }
            return;
        }

        if (action == "snooze")
        {
            // Completed tasks are not rescheduled, even if their notification is still on screen.
            if (task.IsCompleted)
            {
                return;
            }

            // The snooze time counts from the moment of the click. For example, a click at 14:03
            // with SnoozeMinutes 15 passes 14:18. A failure is shown in a message box instead of
            // escaping back to the caller.
            try { SetNextReminder(task, DateTime.Now.AddMinutes(_settings.SnoozeMinutes)); }
            catch (Exception ex) { ShowError("Nie udało się odłożyć przypomnienia.", ex); }
            return;
        }

        if (action == "open")
        {
            // Restores the window from any state: it is shown if hidden, put back in the taskbar,
            // and un-minimized before Activate brings it forward.
            if (!IsVisible)
            {
                Show();
            }
            ShowInTaskbar = true;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
    }

    /// <summary>
    /// Parses a "key=value;key=value" string, the form in which AppNotificationBuilder and
    /// AppNotificationButton join their arguments. Keys and values are unescaped before
    /// use, the first matching key wins, and parts without "=" are skipped. Returns null when the
    /// key is absent, which ProcessNotificationAction treats as no action.
    /// </summary>
    private static string? ReadArgument(string arguments, string key)
    {
        foreach (string part in arguments.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // With a limit of 2, only the first "=" splits, so "a=b=c" gives key "a" and value
            // "b=c". Unescaping comes after splitting, which lets escaped ";" or "=" inside values
            // survive.
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && Uri.UnescapeDataString(pair[0]) == key)
            {
                return Uri.UnescapeDataString(pair[1]);
            }
        }
        return null;
    }

    private static void ShowError(string message, Exception ex) =>
        MessageBox.Show(message + "\n\n" + ex.Message, "Błąd TaskReminder", MessageBoxButton.OK, MessageBoxImage.Error);

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer first means no reminder tick runs against a window that has already
        // closed.
        _reminderTimer.Stop();
        base.OnClosed(e);
    }
}

internal enum TaskSortField { Deadline, CreatedAt, Title, Priority }

/// <summary>
/// Quiet hours default from 22:00 to 07:00, so the range crosses midnight with a start later than
/// its end. SortField defaults to Deadline, its first member.
/// </summary>
internal class ReminderSettings
{
    public int RepeatMinutes { get; set; } = 15;
    public int SnoozeMinutes { get; set; } = 15;
    public int SpacingSeconds { get; set; } = 5;
    public bool SoundEnabled { get; set; } = true;
    public bool QuietHoursEnabled { get; set; } = false;
    public TimeOnly QuietHoursStart { get; set; } = new(22, 0);
    public TimeOnly QuietHoursEnd { get; set; } = new(7, 0);
    public DateTime? QuietHoursEnabledSince { get; set; }
    public TaskSortField SortField { get; set; }
    public bool SortDescending { get; set; }
}

public class TaskEntry : INotifyPropertyChanged
{
    public long Id { get; set; }
    public long? SeriesId { get; set; }

    private TaskPriority _priority = TaskPriority.Normal;
    public DateTime? CreatedAt { get; set; }
    /// <summary>
    /// Gives 0 when a creation time exists and 1 when it does not, so an ascending order on this
    /// value puts dated entries first.
    /// </summary>
    public int CreatedAtMissing => CreatedAt is null ? 1 : 0;
    public RecurrenceType Recurrence { get; set; }

    public TaskPriority Priority
    {
        get => _priority;
        set
        {
            if (_priority == value) return;
            _priority = value;
            OnPropertyChanged(nameof(Priority));
            // PriorityText is derived from Priority, so bindings to it are told to refresh as
            // well.
            OnPropertyChanged(nameof(PriorityText));
        }
    }

    /// <summary>
    /// Any value outside Low and High shows the Normal label.
    /// </summary>
    public string PriorityText => Priority switch
    {
        TaskPriority.Low => "Niski",
        TaskPriority.High => "Wysoki",
        _ => "Normalny"
    };

    private string _title = "";
    public string Title
    {
        get => _title;
        set
        {
            if (_title == value) return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    private DateTime _deadline;
    public DateTime Deadline
    {
        get => _deadline;
        set
        {
            if (_deadline == value) return;
            _deadline = value;
            OnPropertyChanged(nameof(Deadline));
            OnPropertyChanged(nameof(DeadlineText));
            // NextReminderText compares against Deadline, so it can appear or vanish when the
            // deadline moves.
            OnPropertyChanged(nameof(NextReminderText));
        }
    }

    public string DeadlineText
    {
        get
        {
            // No format provider is given, so the current culture is used here, unlike
            // NextReminderText. A Weekly task shows the date followed by " · Co tydzień", while
            // None shows the date alone.
            string deadline = Deadline.ToString("dd.MM.yyyy, HH:mm");
            string recurrence = Recurrence switch
            {
                RecurrenceType.Daily   => "Codziennie",
                RecurrenceType.Weekly  => "Co tydzień",
                RecurrenceType.Monthly => "Co miesiąc",
                _ => ""
            };
            return string.IsNullOrEmpty(recurrence) ? deadline : deadline + " · " + recurrence;
        }
    }

    private DateTime? _nextReminderAt;
    public DateTime? NextReminderAt
    {
        get => _nextReminderAt;
        set
        {
            if (_nextReminderAt == value) return;
            _nextReminderAt = value;
            OnPropertyChanged(nameof(NextReminderAt));
            OnPropertyChanged(nameof(NextReminderText));
        }
    }

    /// <summary>
    /// The text stays empty unless an open task has a next reminder that differs from its deadline,
    /// as after a snooze.
    /// </summary>
    public string NextReminderText =>
        IsCompleted || NextReminderAt is null || NextReminderAt.Value == Deadline
            ? string.Empty
            : "Następne przypomnienie: " + NextReminderAt.Value.ToString("dd.MM.yyyy, HH:mm", CultureInfo.InvariantCulture);

    private bool _isCompleted;
    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            if (_isCompleted == value) return;
            _isCompleted = value;
            OnPropertyChanged(nameof(IsCompleted));
            // Completing a task hides the next-reminder text, so that binding is refreshed too.
            OnPropertyChanged(nameof(NextReminderText));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public enum RecurrenceType { None, Daily, Weekly, Monthly }

public enum TaskPriority { Low, Normal, High }

internal class SeriesDefinition
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public TaskPriority Priority { get; set; } = TaskPriority.Normal;
    public DateTime FirstDeadline { get; set; }
    public RecurrenceType Recurrence { get; set; }
    public int NextIndex { get; set; }
    public bool IsActive { get; set; }
}

public static class RecurrenceCalculator
{
    public static IEnumerable<DateTime> Generate(DateTime firstDeadline,
                                                 RecurrenceType recurrence,
                                                 DateTime until)
    {
        // The generator is lazy; a first deadline after the limit yields nothing.
        if (firstDeadline > until) yield break;
        if (recurrence == RecurrenceType.None) { yield return firstDeadline; yield break; }

        int i = 0;
        while (true)
        {
            DateTime t;
            switch (recurrence)
            {
                // Each occurrence is computed from firstDeadline rather than the previous one, so
                // monthly dates do not drift. A deadline on the 31st gives the 30th in 30-day
                // months, then the 31st again.
                case RecurrenceType.Daily:   t = firstDeadline.AddDays(i); break;
                case RecurrenceType.Weekly:  t = firstDeadline.AddDays(i * 7.0); break;
                case RecurrenceType.Monthly: t = firstDeadline.AddMonths(i); break;
                // An undefined enum value ends the sequence after producing no dates.
                default: yield break;
            }
            // The limit is inclusive. For a Daily series starting at 09:00 with until two days
            // later at 09:00, three dates are returned.
            if (t > until) yield break;
            yield return t;
            i++;
        }
    }
}
