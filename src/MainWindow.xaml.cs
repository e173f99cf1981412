/*
 * Keeps a list of dated tasks and recurring series in a SQLite database, and sends Windows app
 * notifications when tasks come due. The save button goes to one of three paths, depending on
 * which edit state the window is in: a new task, an edit of a single task, or a replacement of a
 * whole series. A recurring series is stored as one definition row. Its task rows come from
 * EnsureOccurrences, which runs after series changes and again once per new day from the timer
 * tick. Each write reaches the database first and only then changes the in-memory task list. The
 * timer picks the earliest due reminder, shows it, and moves its next reminder forward.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TaskReminder;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drives ReminderTimer_Tick. The tick stops this timer whenever day-rollover generation,
    /// quiet-hours handling or sending a reminder throws, so one failure does not repeat an error
    /// dialog on every tick.
    /// </summary>
    private readonly DispatcherTimer _reminderTimer;

    /// <summary>
    /// Set only while Task_PropertyChanged rolls back a failed completion toggle. The rollback
    /// changes IsCompleted again, which raises PropertyChanged again, and this flag stops that
    /// second event from writing to the database.
    /// </summary>
    private bool _restoringCompletion;

    /// <summary>
    /// Not null while the form edits one existing task. EditTask_Click sets it and clears
    /// _editingSeriesId, and BeginSeriesEdit does the reverse, so those two entry points never
    /// leave both set.
    /// </summary>
    private TaskEntry? _editingTask;

    /// <summary>
    /// Not null while the form replaces a recurring series. SaveTask_Click checks it before
    /// _editingTask, so a series edit takes precedence.
    /// </summary>
    private long? _editingSeriesId;

    /// <summary>
    /// Starts as today, so day-rollover generation in the tick first runs after the date changes
    /// while the window is open. It is only advanced after generation succeeds, so a skipped or
    /// failed day is tried again on a later tick.
    /// </summary>
    private DateTime _lastGenerationDate = DateTime.Today;

    /// <summary>
    /// Maps priority to combo index: Low is 0 and High is 2. Medium, or any other value, falls
    /// through to 1.
    /// </summary>
    private void SetPriorityInput(TaskPriority priority)
    {
        TaskPriorityInput.SelectedIndex = priority switch
        {
            TaskPriority.Low => 0,
            TaskPriority.High => 2,
            _ => 1,
        };
    }

    /// <summary>
    /// Checks the form, builds the deadline, and then sends it to a series replacement, a
    /// single-task update or an insert. On any exception the form is not reset, so the user keeps
    /// the values they typed.
    /// </summary>
    private void SaveTask_Click(object sender, RoutedEventArgs e)
    {
        string name = TaskNameInput.Text.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Wpisz nazwę zadania.");
            return;
        }

        // Only the date part of the picker is used. The time comes from the hour and minute lists
        // below.
        if (TaskDateInput.SelectedDate is not DateTime date)
        {
            MessageBox.Show("Wybierz datę zadania.");
            return;
        }

        // NumberStyles.None rejects signs, spaces and separators, so only plain digit strings such
        // as "09" or "5" parse. The range checks then keep hour between 0 and 23 and minute
        // between 0 and 59.
        if (TaskHourInput.SelectedItem is not string hourText ||
            TaskMinuteInput.SelectedItem is not string minuteText ||
            !int.TryParse(hourText, NumberStyles.None, CultureInfo.InvariantCulture, out int hour) ||
            !int.TryParse(minuteText, NumberStyles.None, CultureInfo.InvariantCulture, out int minute) ||
            hour is < 0 or > 23 ||
            minute is < 0 or > 59)
        {
            MessageBox.Show("Wybierz godzinę i minuty z list.");
            return;
        }

        // Example: hour 9 and minute 5 give 09:05 on the chosen day. Any time part of the picker
        // value is dropped first by .Date.
        DateTime deadline = date.Date
            .AddHours(hour)
            .AddMinutes(minute);

        RecurrenceType recurrence = GetSelectedRecurrence();
        TaskPriority priority = GetSelectedPriority();

        // These checks apply only to series replacement. A single task may be saved with a past
        // deadline, and its reminder then becomes due at once.
        if (_editingSeriesId is not null)
        {
            // A series cannot be turned into a one-off task through this form. Ending a series
            // goes through ConfirmStopSeries instead.
            if (recurrence == RecurrenceType.None)
            {
                MessageBox.Show(
                    "Wybierz częstotliwość powtarzania.\n\n" +
                    "Aby zakończyć serię, użyj opcji Zatrzymaj powtarzanie.");
                return;
            }

            // UpdateSeries repeats this check and throws. This check shows a plain message instead
            // of the error dialog.
            if (deadline <= DateTime.Now)
            {
                MessageBox.Show("Nowy harmonogram musi rozpoczynać się w przyszłości.");
                return;
            }
        }

        try
        {
            if (_editingSeriesId is not null)
            {
                UpdateSeries(_editingSeriesId.Value, name, deadline, recurrence, priority);
            }
            else if (_editingTask is not null)
            {
                UpdateTask(_editingTask, name, deadline, priority);
            }
            else
            {
                AddTask(name, deadline, recurrence, priority);
            }

            // Reached only after the database write and reload succeed.
            ResetForm();
            NewTaskButton.Focus();
        }
        catch (Exception ex)
        {
            ShowError("Nie udało się zapisać zadania.", ex);
        }
    }

    /// <summary>
    /// Writes a one-off task straight into Tasks. A recurring task is written only as a
    /// RecurrenceSeries row, and its task rows are left for EnsureOccurrences to create.
    /// </summary>
    private void AddTask(
        string name,
        DateTime deadline,
        RecurrenceType recurrence,
        TaskPriority priority)
    {
        using (SqliteConnection connection = OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            // A one-off task starts incomplete, with its first reminder equal to its deadline.
            if (recurrence == RecurrenceType.None)
            {
                command.CommandText = """
                    INSERT INTO Tasks (
                        Title,
                        Deadline,
                        IsCompleted,
                        NextReminder,
                        Priority,
                        CreatedAt
                    )
                    VALUES (
                        $title,
                        $deadline,
                        0,
                        $next,
                        $priority,
                        $createdAt
                    );
                    """;

                command.Parameters.AddWithValue("$title", name);
                command.Parameters.AddWithValue(
                    "$deadline",
                    FormatDate(deadline));
                command.Parameters.AddWithValue(
                    "$next",
                    FormatDate(deadline));
                command.Parameters.AddWithValue(
                    "$createdAt",
                    FormatDate(DateTime.Now));
            }
            else
            {
                // NextIndex starts at 0 and IsActive at 1, so the new series is ready for
                // occurrence generation from its first deadline.
                command.CommandText = """
                    INSERT INTO RecurrenceSeries (
                        Title,
                        FirstDeadline,
                        RecurrenceType,
                        NextIndex,
                        IsActive,
                        Priority
                    )
                    VALUES (
                        $title,
                        $first,
                        $type,
                        0,
                        1,
                        $priority
                    );
                    """;

                command.Parameters.AddWithValue("$title", name);
                command.Parameters.AddWithValue(
                    "$first",
                    FormatDate(deadline));
                // The recurrence is stored by enum name, not by number.
                command.Parameters.AddWithValue(
                    "$type",
                    recurrence.ToString());
            }

            // Both INSERT statements use $priority, so it is bound once after the branch and holds
            // for either path.
            command.Parameters.AddWithValue("$priority", (int)priority);
            command.ExecuteNonQuery();
        }

        // Occurrence rows are created before the reload, so a new series shows its generated tasks
        // right away.
        if (recurrence != RecurrenceType.None)
        {
            EnsureOccurrences();
        }

        LoadTasks();
    }

    /// <summary>
    /// Fills the form from the clicked row's TaskEntry, which is stored in the button's Tag. A
    /// sender that is not a Button, or a Tag that is not a TaskEntry, is ignored.
    /// </summary>
    private void EditTask_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not TaskEntry task)
        {
            return;
        }

        _editingSeriesId = null;
        _editingTask = task;
        QuickDeadlineButtonsPanel.Visibility = Visibility.Collapsed;

        TaskNameInput.Text = task.Title;
        SetDeadlineFields(task.Deadline);
        SetRecurrenceInput(task.Recurrence);
        SetPriorityInput(task.Priority);
        // UpdateTask takes no recurrence argument, so the combo only shows the current value and
        // is locked to avoid suggesting it can be changed here.
        RecurrenceInput.IsEnabled = false;

        FormHeader.Text = "Edytuj zadanie";
        SaveTaskButton.Content = "Zapisz zmiany";
        ShowTaskForm();
        TaskNameInput.SelectAll();
    }

    /// <summary>
    /// Updates one live task row and then mirrors the change on the same TaskEntry object. The
    /// object is changed only after exactly one row matched.
    /// </summary>
    private void UpdateTask(
        TaskEntry task,
        string name,
        DateTime deadline,
        TaskPriority priority)
    {
        // A completed task keeps no reminder. An open task is reminded at its new deadline, so
        // moving a deadline into the past makes the reminder due on the next tick.
        DateTime? nextReminder = task.IsCompleted
            ? null
            : deadline;

        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Tasks
            SET Title = $title,
                Deadline = $deadline,
                Priority = $priority,
                NextReminder = $next
            WHERE Id = $id
              AND IsDeleted = 0;
            """;

        command.Parameters.AddWithValue("$title", name);
        command.Parameters.AddWithValue(
            "$deadline",
            FormatDate(deadline));
        command.Parameters.AddWithValue("$priority", (int)priority);
        command.Parameters.AddWithValue(
            "$next",
            nextReminder is null
                ? DBNull.Value
                : FormatDate(nextReminder.Value));
        command.Parameters.AddWithValue("$id", task.Id);

        // Zero rows means the task is gone or marked deleted. Throwing here skips the in-memory
        // update below.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Nie znaleziono zadania.");
        }

        task.Title = name;
        task.Deadline = deadline;
        task.Priority = priority;
        task.NextReminderAt = nextReminder;
        // The object changed in place, so its position in the sorted view may need to move.
        ResortTask(task);
    }

    /// <summary>
    /// Builds a fresh context menu on each click for the occurrence's series. A series that is
    /// missing or already stopped is reported instead of getting a menu.
    /// </summary>
    private void SeriesMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not TaskEntry task ||
            task.SeriesId is null)
        {
            return;
        }

        long seriesId = task.SeriesId.Value;

        try
        {
            SeriesDefinition? series = ReadSeries(seriesId);

            if (series is null)
            {
                MessageBox.Show("Nie znaleziono serii.");
                return;
            }

            if (!series.IsActive)
            {
                MessageBox.Show(
                    "Ta seria została już zatrzymana.\n\n" +
                    "Dotychczasowe zadania pozostają w historii.",
                    "TaskReminder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var menu = new ContextMenu
            {
                PlacementTarget = button,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            };

            var editItem = new MenuItem
            {
                Header = "Edytuj przyszłe wystąpienia",
            };

            // The handlers capture only the id. BeginSeriesEdit and ConfirmStopSeries each read
            // the series again, so a state change after the menu opened is still caught.
            editItem.Click += (_, _) => BeginSeriesEdit(seriesId);

            var stopItem = new MenuItem
            {
                Header = "Zatrzymaj powtarzanie",
            };

            stopItem.Click += (_, _) => ConfirmStopSeries(seriesId);

            menu.Items.Add(editItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(stopItem);
            // The menu is attached to the button and opened in code, so it appears below the
            // button on a normal click.
            button.ContextMenu = menu;
            menu.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowError("Nie udało się otworzyć menu serii.", ex);
        }
    }

    /// <summary>
    /// Puts the form in series-replacement mode and pre-fills the deadline with the series' next
    /// future occurrence. That deadline is the suggested start of the new schedule.
    /// </summary>
    private void BeginSeriesEdit(long seriesId)
    {
        try
        {
            SeriesDefinition? series = ReadSeries(seriesId);

            if (series is null || !series.IsActive)
            {
                MessageBox.Show("Ta seria nie jest aktywna.");
                return;
            }

            DateTime now = DateTime.Now;

            // If the series has not started yet, generation only needs to reach its first
            // deadline. Otherwise it looks up to three years ahead of now for a later occurrence.
            DateTime horizon =
                series.FirstDeadline > now
                    ? series.FirstDeadline
                    : now.AddYears(3);

            DateTime nextDeadline =
                RecurrenceCalculator
                    .Generate(
                        series.FirstDeadline,
                        series.Recurrence,
                        horizon)
                    .FirstOrDefault(d => d > now);

            // FirstOrDefault returns default(DateTime) when no generated deadline lies after now,
            // and that case is treated as a failure.
            if (nextDeadline == default)
            {
                throw new InvalidOperationException(
                    "Nie znaleziono przyszłego terminu.");
            }

            _editingTask = null;
            _editingSeriesId = seriesId;
            QuickDeadlineButtonsPanel.Visibility = Visibility.Collapsed;

            TaskNameInput.Text = series.Title;
            SetDeadlineFields(nextDeadline);
            SetRecurrenceInput(series.Recurrence);
            SetPriorityInput(series.Priority);
            // Unlike EditTask_Click, the recurrence can be changed here, because UpdateSeries
            // stores a new recurrence type.
            RecurrenceInput.IsEnabled = true;
            TaskDateInput.ToolTip = "Pierwszy termin nowego harmonogramu.";

            FormHeader.Text = "Modyfikuj serię zadań";
            SaveTaskButton.Content = "Zapisz serię";
            ShowTaskForm();
            TaskNameInput.SelectAll();
        }
        catch (Exception ex)
        {
            ShowError(
                "Nie udało się rozpocząć edycji serii.",
                ex);
        }
    }

    /// <summary>
    /// Replaces a series in one transaction: it deactivates the old definition, marks its open
    /// future occurrences deleted, and inserts a new active definition. Past occurrences, whether
    /// overdue or completed, stay attached to the old series.
    /// </summary>
    private void UpdateSeries(
        long seriesId,
        string newTitle,
        DateTime newFirstDeadline,
        RecurrenceType newRecurrence,
        TaskPriority priority)
    {
        DateTime now = DateTime.Now;

        // This repeats the check in SaveTask_Click, so the method itself never creates a schedule
        // that starts in the past.
        if (newFirstDeadline <= now)
        {
            throw new InvalidOperationException(
                "Nowy harmonogram musi rozpoczynać się w przyszłości.");
        }

        using (SqliteConnection connection = OpenConnection())
        using (SqliteTransaction transaction =
               connection.BeginTransaction())
        {
            using (SqliteCommand deactivate = connection.CreateCommand())
            {
                deactivate.Transaction = transaction;
                deactivate.CommandText = """
                    UPDATE RecurrenceSeries
                    SET IsActive = 0
                    WHERE Id = $id
                      AND IsActive = 1;
                    """;
                deactivate.Parameters.AddWithValue(
                    "$id",
                    seriesId);

                // Exactly one active row must match, so an already stopped or missing series
                // aborts the whole transaction before anything else changes.
                if (deactivate.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "Nie znaleziono aktywnej serii.");
                }
            }

            using (SqliteCommand cleanup = connection.CreateCommand())
            {
                cleanup.Transaction = transaction;
                // Only occurrences with a deadline after now are marked deleted. Example:
                // replacing at 10:00 leaves an open 09:00 occurrence as overdue and marks an open
                // 11:00 one deleted.
                cleanup.CommandText = """
                    UPDATE Tasks
                    SET IsDeleted = 1,
                        NextReminder = NULL
                    WHERE SeriesId = $seriesId
                      AND IsCompleted = 0
                      AND IsDeleted = 0
                      AND Deadline > $cutoff;
                    """;
                cleanup.Parameters.AddWithValue(
                    "$seriesId",
                    seriesId);
                cleanup.Parameters.AddWithValue(
                    "$cutoff",
                    FormatDate(now));
                cleanup.ExecuteNonQuery();
            }

            using (SqliteCommand insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO RecurrenceSeries (
                        Title,
                        FirstDeadline,
                        RecurrenceType,
                        NextIndex,
                        IsActive,
                        Priority
                    )
                    VALUES (
                        $title,
                        $first,
                        $type,
                        0,
                        1,
                        $priority
                    );
                    """;
                insert.Parameters.AddWithValue(
                    "$title",
                    newTitle);
                insert.Parameters.AddWithValue(
                    "$first",
                    FormatDate(newFirstDeadline));
                insert.Parameters.AddWithValue(
                    "$type",
                    newRecurrence.ToString());
                insert.Parameters.AddWithValue(
                    "$priority",
                    (int)priority);
                insert.ExecuteNonQuery();
            }

            // If any step above throws, the transaction is disposed without Commit and rolled
            // back, so the old series stays active with its future occurrences.
            transaction.Commit();
        }

        // Runs after the commit, so occurrences are generated for the new definition.
        EnsureOccurrences();
        LoadTasks();
    }

    /// <summary>
    /// Re-reads the series before asking, so a series stopped in the meantime gets a message
    /// instead of a second stop.
    /// </summary>
    private void ConfirmStopSeries(long seriesId)
    {
        try
        {
            SeriesDefinition? series = ReadSeries(seriesId);

            if (series is null || !series.IsActive)
            {
                MessageBox.Show(
                    "Seria została już zatrzymana.");
                return;
            }

            var result = MessageBox.Show(
                "Czy zatrzymać powtarzanie zadania:\n\n" +
                series.Title + "?\n\n" +
                "Przyszłe niewykonane wystąpienia zostaną anulowane.\n\n" +
                "Zadania zaległe i wykonane pozostaną w aplikacji.",
                "Zatrzymaj powtarzanie",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            StopSeries(seriesId);
        }
        catch (Exception ex)
        {
            ShowError(
                "Nie udało się zatrzymać serii.",
                ex);
        }
    }

    /// <summary>
    /// Ends a series: in one transaction it deactivates the definition and marks its open
    /// occurrences after now as deleted. Overdue and completed occurrences stay.
    /// </summary>
    private void StopSeries(long seriesId)
    {
        DateTime now = DateTime.Now;

        using (SqliteConnection connection = OpenConnection())
        using (SqliteTransaction transaction =
               connection.BeginTransaction())
        {
            using (SqliteCommand deactivate =
                   connection.CreateCommand())
            {
                deactivate.Transaction = transaction;
                deactivate.CommandText = """
                    UPDATE RecurrenceSeries
                    SET IsActive = 0
                    WHERE Id = $id
                      AND IsActive = 1;
                    """;
                deactivate.Parameters.AddWithValue(
                    "$id",
                    seriesId);

                // A count other than one throws inside the transaction, so the cleanup below never
                // runs for an inactive or missing series.
                if (deactivate.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "Seria nie jest aktywna.");
                }
            }

            using (SqliteCommand cleanup =
                   connection.CreateCommand())
            {
                cleanup.Transaction = transaction;
                cleanup.CommandText = """
                    UPDATE Tasks
                    SET IsDeleted = 1,
                        NextReminder = NULL
                    WHERE SeriesId = $id
                      AND IsCompleted = 0
                      AND IsDeleted = 0
                      AND Deadline > $cutoff;
                    """;
                cleanup.Parameters.AddWithValue(
                    "$id",
                    seriesId);
                cleanup.Parameters.AddWithValue(
                    "$cutoff",
                    FormatDate(now));
                cleanup.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        // The form is cleared if it was editing this series, or one of its occurrences, so a later
        // save cannot target a stopped series.
        if (_editingSeriesId == seriesId ||
            _editingTask?.SeriesId == seriesId)
        {
            ResetForm();
        }

        LoadTasks();
    }

    /// <summary>
    /// Asks for confirmation and then picks the scope. A series occurrence offers three choices:
    /// this occurrence only, the whole series, or nothing. A one-off task offers yes or no.
    /// </summary>
    private void DeleteTask_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not TaskEntry task)
        {
            return;
        }

        bool deleteWholeSeries = false;

        if (task.SeriesId is not null)
        {
            MessageBoxResult result = MessageBox.Show(
                $"Zadanie: {task.Title}\n" +
                $"Termin: {task.Deadline:dd.MM.yyyy HH:mm}\n\n" +
                "TAK — usuń tylko to wystąpienie.\n" +
                "NIE — usuń całą serię wraz z historią.\n" +
                "ANULUJ — pozostaw bez zmian.",
                "Usuwanie zadania cyklicznego",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            // Yes keeps deleteWholeSeries false and deletes just this occurrence. No deletes the
            // series with its whole history.
            deleteWholeSeries = result == MessageBoxResult.No;
        }
        else
        {
            MessageBoxResult confirmation = MessageBox.Show(
                "Czy usunąć zadanie:\n\n" +
                task.Title + "?",
                "Potwierdzenie usunięcia",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }
        }

        try
        {
            // The SeriesId check repeats the branch condition so that .Value can be read without a
            // null check.
            if (deleteWholeSeries && task.SeriesId is not null)
            {
                DeleteSeries(task.SeriesId.Value);
            }
            else
            {
                DeleteSingleTask(task);
            }
        }
        catch (Exception ex)
        {
            ShowError("Nie udało się usunąć zadania.", ex);
        }
    }

    /// <summary>
    /// Removes one task from the database and then from the list. A series occurrence is only
    /// marked deleted and its reminder cleared, while a one-off task row is deleted outright.
    /// </summary>
    private void DeleteSingleTask(TaskEntry task)
    {
        using (SqliteConnection connection = OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            if (task.SeriesId is not null)
            {
                command.CommandText = """
                    UPDATE Tasks
                    SET IsDeleted = 1,
                        NextReminder = NULL
                    WHERE Id = $id;
                    """;
            }
            else
            {
                command.CommandText = """
                    DELETE FROM Tasks
                    WHERE Id = $id;
                    """;
            }

            command.Parameters.AddWithValue("$id", task.Id);

            // The occurrence update has no IsDeleted filter, so it still counts one row for an
            // already deleted occurrence. Only a missing Id throws.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException(
                    "Nie znaleziono zadania.");
            }
        }

        // Unsubscribing before removal keeps a removed TaskEntry from triggering database writes
        // through Task_PropertyChanged later.
        task.PropertyChanged -= Task_PropertyChanged;
        _tasks.Remove(task);

        if (ReferenceEquals(_editingTask, task))
        {
            ResetForm();
        }

        RefreshTaskView();
    }

    /// <summary>
    /// Permanently deletes every task row of the series, completed and deleted ones included, and
    /// then its definition. Both happen in one transaction, so if the definition is missing the
    /// task deletions roll back too.
    /// </summary>
    private void DeleteSeries(long seriesId)
    {
        using (SqliteConnection connection = OpenConnection())
        using (SqliteTransaction transaction =
               connection.BeginTransaction())
        {
            using (SqliteCommand deleteTasks =
                   connection.CreateCommand())
            {
                deleteTasks.Transaction = transaction;
                deleteTasks.CommandText = """
                    DELETE FROM Tasks
                    WHERE SeriesId = $id;
                    """;
                deleteTasks.Parameters.AddWithValue("$id", seriesId);
                deleteTasks.ExecuteNonQuery();
            }

            using (SqliteCommand deleteSeries =
                   connection.CreateCommand())
            {
                deleteSeries.Transaction = transaction;
                deleteSeries.CommandText = """
                    DELETE FROM RecurrenceSeries
                    WHERE Id = $id;
                    """;
                deleteSeries.Parameters.AddWithValue("$id", seriesId);

                if (deleteSeries.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "Nie znaleziono serii.");
                }
            }

            transaction.Commit();
        }

        // ToList takes a snapshot, so _tasks can be changed inside the loop without breaking the
        // enumeration.
        foreach (TaskEntry task in _tasks
                     .Where(t => t.SeriesId == seriesId)
                     .ToList())
        {
            task.PropertyChanged -= Task_PropertyChanged;
            _tasks.Remove(task);
        }

        if (_editingSeriesId == seriesId ||
            _editingTask?.SeriesId == seriesId)
        {
            ResetForm();
        }

        RefreshTaskView();
    }

    /// <summary>
    /// Saves a completion toggle from the list to the database. Completing clears the reminder.
    /// Reopening sets the reminder to the deadline, or to now if the deadline has passed, so an
    /// overdue task becomes due at once.
    /// </summary>
    private void Task_PropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_restoringCompletion ||
            e.PropertyName != "IsCompleted" ||
            sender is not TaskEntry task)
        {
            return;
        }

        // Kept so a failed write can put back both the checkbox state and the reminder time.
        DateTime? oldNext = task.NextReminderAt;

        DateTime? newNext = task.IsCompleted
            ? null
            : task.Deadline > DateTime.Now
                ? task.Deadline
                : DateTime.Now;

        try
        {
            using (SqliteConnection connection = OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = """
                    UPDATE Tasks
                    SET IsCompleted = $completed,
                        NextReminder = $next
                    WHERE Id = $id
                      AND IsDeleted = 0;
                    """;
                command.Parameters.AddWithValue(
                    "$completed",
                    task.IsCompleted ? 1 : 0);
                command.Parameters.AddWithValue(
                    "$next",
                    newNext is null
                        ? DBNull.Value
                        : FormatDate(newNext.Value));
                command.Parameters.AddWithValue("$id", task.Id);

                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "Nie znaleziono zadania.");
                }

                task.NextReminderAt = newNext;

                // The refresh is queued at Background priority instead of running inside the
                // property-change callback, so the view is not rebuilt while the item is still
                // raising its change.
                Dispatcher.BeginInvoke(
                    RefreshTaskView,
                    DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            _restoringCompletion = true;

            try
            {
                // Toggling back raises PropertyChanged again. The flag set above makes that event
                // return early.
                task.IsCompleted = !task.IsCompleted;
                task.NextReminderAt = oldNext;
            }
            finally
            {
                _restoringCompletion = false;
            }

            ShowError("Nie udało się zapisać statusu.", ex);
        }
    }

    /// <summary>
    /// Moves an open task's reminder to a new time. The row must be incomplete and not deleted, and
    /// the TaskEntry is updated only after exactly one row changed.
    /// </summary>
    private void SetNextReminder(TaskEntry task, DateTime nextReminder)
    {
        using (SqliteConnection connection = OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = """
                UPDATE Tasks
                SET NextReminder = $next
                WHERE Id = $id
                  AND IsCompleted = 0
                  AND IsDeleted = 0;
                """;

            command.Parameters.AddWithValue(
                "$next",
                FormatDate(nextReminder));
            command.Parameters.AddWithValue("$id", task.Id);

            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException(
                    "Nie można zapisać przypomnienia.");
            }

            task.NextReminderAt = nextReminder;
        }
    }

    /// <summary>
    /// Runs each timer interval. In order it: creates new occurrences once per new day, refreshes
    /// time-based filters once per minute, and sends at most one due reminder, subject to
    /// notification readiness, quiet hours and spacing.
    /// </summary>
    private void ReminderTimer_Tick(object? sender, EventArgs e)
    {
        DateTime now = DateTime.Now;

        // Generation and reload are put off while a task or series form is open. Because
        // _lastGenerationDate is unchanged, they run on the first tick after the form closes.
        if (now.Date != _lastGenerationDate &&
            _editingTask is null &&
            _editingSeriesId is null)
        {
            try
            {
                EnsureOccurrences();
                LoadTasks();
                _lastGenerationDate = now.Date;
            }
            catch (Exception ex)
            {
                _reminderTimer.Stop();
                ShowError(
                    "Nie udało się wygenerować zadań.",
                    ex);
                return;
            }
        }

        // The current time with seconds dropped, so the comparison below is true only once per
        // calendar minute.
        DateTime currentMinute = new(
            now.Year,
            now.Month,
            now.Day,
            now.Hour,
            now.Minute,
            0);

        if (_lastFilterRefreshMinute != currentMinute)
        {
            _lastFilterRefreshMinute = currentMinute;

            // Only these filters depend on the current time, so other filters are not rebuilt
            // every minute.
            if (_currentFilter == "Today" ||
                _currentFilter == "Overdue" ||
                _currentFilter == "Upcoming")
            {
                RefreshTaskView();
            }
        }

        if (System.Windows.Application.Current is not App app ||
            !app.NotificationsReady)
        {
            return;
        }

        try
        {
            // When it returns true, this tick sends no reminder.
            if (HandleQuietHours(now))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            _reminderTimer.Stop();
            ShowError(
                "Nie udało się obsłużyć trybu ciszy.",
                ex);
            return;
        }

        // Spacing between notifications: after a send, the next one may not go out before
        // SpacingSeconds have passed.
        if (now < _nextNotificationAllowed)
        {
            return;
        }

        // Picks the one open task whose reminder time has passed. Ties are broken by earliest
        // reminder, then earliest deadline, then lowest Id, so the choice is the same on every
        // tick.
        TaskEntry? due = _tasks
            .Where(t =>
                !t.IsCompleted &&
                t.NextReminderAt.HasValue &&
                t.NextReminderAt.Value <= now)
            .OrderBy(t => t.NextReminderAt)
            .ThenBy(t => t.Deadline)
            .ThenBy(t => t.Id)
            .FirstOrDefault();

        if (due is null)
        {
            return;
        }

        try
        {
            SendReminder(due);
            // Pushes this task's reminder RepeatMinutes ahead. Other due tasks come up on later
            // ticks once the spacing allows.
            SetNextReminder(
                due,
                DateTime.Now.AddMinutes(_settings.RepeatMinutes));
            _nextNotificationAllowed =
                DateTime.Now.AddSeconds(_settings.SpacingSeconds);
        }
        catch (Exception ex)
        {
            _reminderTimer.Stop();
            ShowError(
                "Mechanizm przypomnień został zatrzymany.",
                ex);
        }
    }

    /// <summary>
    /// Shows one toast for the task. The body click carries action "open", and the two buttons
    /// carry "complete" and "snooze". Each one also carries the task id as an invariant-culture
    /// string, so the activation handler can parse it back.
    /// </summary>
    private void SendReminder(TaskEntry task)
    {
        string taskId = task.Id.ToString(
            CultureInfo.InvariantCulture);

        string snoozeLabel =
            $"Przypomnij za {_settings.SnoozeMinutes} min";

        var builder = new AppNotificationBuilder()
            .AddArgument("action", "open")
            .AddArgument("taskId", taskId)
            .AddText("TaskReminder — przypomnienie")
            .AddText(task.Title)
            .AddText(
                $"Termin: {task.Deadline:dd.MM.yyyy HH:mm}")
            .AddButton(
                new AppNotificationButton("Wykonane")
                    .AddArgument("action", "complete")
                    .AddArgument("taskId", taskId))
            .AddButton(
                new AppNotificationButton(snoozeLabel)
                    .AddArgument("action", "snooze")
                    .AddArgument("taskId", taskId));

        // Sound is muted only when the setting disables it. Otherwise the notification keeps the
        // default audio.
        if (!_settings.SoundEnabled)
        {
            builder.MuteAudio();
        }

        AppNotification notification = builder.BuildNotification();

        AppNotificationManager.Default.Show(notification);
    }
}
