/*
 * Checks two derived texts of TaskEntry. DeadlineText adds a recurrence label only for a series.
 * NextReminderText shows only a reminder that differs from the deadline on an open task, and its
 * change is raised when Deadline or IsCompleted changes.
 */
namespace TaskReminder.Tests;

public class TaskEntryTests
{
    private static readonly DateTime Deadline = new(2026, 3, 5, 9, 30, 0);

    [Fact]
    public void DeadlineText_AddsTheRecurrenceOnlyForASeries()
    {
        var single = new TaskEntry { Deadline = Deadline };
        var weekly = new TaskEntry { Deadline = Deadline, Recurrence = RecurrenceType.Weekly };

        Assert.Equal("05.03.2026, 09:30", single.DeadlineText);
        Assert.Equal("05.03.2026, 09:30 · Co tydzień", weekly.DeadlineText);
    }

    [Fact]
    public void NextReminderText_ShowsOnlyAMovedReminderOfAnOpenTask_AndIsRaisedWhenItsInputsChange()
    {
        var task = new TaskEntry { Deadline = Deadline, NextReminderAt = Deadline };
        var raised = new List<string?>();
        task.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // A reminder equal to the deadline counts as not moved, so the text is empty.
        Assert.Equal(string.Empty, task.NextReminderText);

        task.Deadline = Deadline.AddHours(-1);

        Assert.Equal("Następne przypomnienie: 05.03.2026, 09:30", task.NextReminderText);
        Assert.Contains(nameof(TaskEntry.NextReminderText), raised);

        raised.Clear();
        // Completing the task hides the text again.
        task.IsCompleted = true;

        Assert.Equal(string.Empty, task.NextReminderText);
        Assert.Contains(nameof(TaskEntry.NextReminderText), raised);
    }
}
