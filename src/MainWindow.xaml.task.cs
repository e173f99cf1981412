/*
 * Manages the main window's task form, the SQLite storage of tasks, recurring series and reminder
 * settings, and the in-memory task list. InitializeDatabase has to run before anything else,
 * because it creates or upgrades the schema that every other query assumes. After that, each
 * operation opens its own short-lived connection through OpenConnection, and all dates are stored
 * as invariant-culture text. EnsureOccurrences expands active recurrence series into rows in
 * Tasks. LoadTasks then reads the rows that are not deleted into _tasks, and AddToList keeps that
 * list in deadline-then-Id order. Settings travel between the AppSettings key/value table, the
 * settings controls and the _settings field.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace TaskReminder
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tracks whether the settings panel is the one on screen; ShowTaskForm clears it at the
        /// same time as it collapses SettingsPanel.
        /// </summary>
        private bool _settingsVisible;

        public void OpenNewTaskForm()
        {
            // ResetForm ends by hiding the overlay, so it has to run before ShowTaskForm; in the
            // other order the form would be cleared and then closed again.
            ResetForm();
            ShowTaskForm();
            TaskNameInput.Focus();
        }

        private void ShowTaskForm()
        {
            // Opening the form always switches the main area back to the task list, because the
            // settings panel and the task overlay are not shown together.
            _settingsVisible = false;
            TasksPanel.Visibility = Visibility.Visible;
            SettingsPanel.Visibility = Visibility.Collapsed;
            // Runs after the panel visibilities and the flag change, so the navigation buttons
            // reflect the task view.
            UpdateNavigationButtons();
            TaskFormOverlay.Visibility = Visibility.Visible;
            // The focus call is queued at Input priority so that it runs after the overlay has
            // become visible. A focus request made in the same pass, before layout, can have no
            // effect on an element that was collapsed a moment ago.
            Dispatcher.BeginInvoke(() => TaskNameInput.Focus(),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private void HideTaskForm()
        {
            TaskFormOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Cancelling drops any edit in progress and closes the form by going through the full
        /// reset.
        /// </summary>
        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            ResetForm();
        }
        private void ResetForm()
        {
            // Clearing both editing fields puts the next save back into add mode instead of
            // updating an existing task or series.
            _editingTask = null;
            _editingSeriesId = null;
            TaskNameInput.Clear();
            SetSuggestedDeadline();
            QuickDeadlineButtonsPanel.Visibility = Visibility.Visible;
            TaskDateInput.ToolTip = null;
            // Recurrence goes back to None and is re-enabled; the recurrence input is left
            // disabled only on paths outside this method.
            SetRecurrenceInput(RecurrenceType.None);
            SetPriorityInput(TaskPriority.Normal);
            RecurrenceInput.IsEnabled = true;
            FormHeader.Text = "Nowe zadanie";
            SaveTaskButton.Content = "Dodaj zadanie";
            CancelEditButton.Visibility = Visibility.Visible;
            HideTaskForm();
        }

        /// <summary>
        /// Returns an already-open connection that the caller owns and must dispose. Without
        /// createIfMissing the mode is ReadWrite, so opening a missing database file fails instead
        /// of silently creating an empty one. Only InitializeDatabase passes true, and it does so
        /// only when the file does not exist yet.
        /// </summary>
        private SqliteConnection OpenConnection(bool createIfMissing = false)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = _databasePath,
                Mode = createIfMissing
                    ? SqliteOpenMode.ReadWriteCreate
                    : SqliteOpenMode.ReadWrite
            };

            SqliteConnection connection = new SqliteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Writes dates as fixed-width, zero-padded text in the invariant culture. Comparing or
        /// ordering the stored strings therefore matches chronological order, which ORDER BY
        /// Deadline relies on. Fractions of a second are dropped, so 2024-05-01 09:30:15.7 is
        /// stored as 2024-05-01 09:30:15.
        /// </summary>
        private static string FormatDate(DateTime date)
        {
            return date.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The exact inverse of FormatDate. Any stored value in another format throws
        /// FormatException instead of being read through the current culture.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            return DateTime.ParseExact(
                value,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used for schema statements that return no rows and take no parameters.
        /// </summary>
        private static void ExecuteSql(
            SqliteConnection connection,
            string sql)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        private static bool ColumnExists(
            SqliteConnection connection,
            string tableName,
            string columnName)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                $"PRAGMA table_info({tableName});";

            using SqliteDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                if (string.Equals(
                    reader.GetString(1),
                    columnName,
                    StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Brings an existing table up to the current schema one column at a time. The existence
        /// check comes first because SQLite's ADD COLUMN fails if the column is already present.
        /// The definition is appended as given, so any NOT NULL column added this way needs a
        /// DEFAULT to fill the rows that already exist.
        /// </summary>
        private static void EnsureColumn(
            SqliteConnection connection,
            string tableName,
            string columnName,
            string definition)
        {
            if (ColumnExists(connection, tableName, columnName))
            {
                return;
            }

            ExecuteSql(
                connection,
                $"ALTER TABLE {tableName} " +
                $"ADD COLUMN {columnName} {definition};");
        }
        private void InitializeDatabase()
        {
            // The file check has to happen after the location is prepared and before any
            // connection is opened. Opening with create mode would make the file exist, and the
            // later validation would then no longer tell a new database from an existing one.
            BackupService.PrepareDatabaseLocation();
            bool databaseExists = File.Exists(_databasePath);
            if (databaseExists)
            {
                // An existing database is validated before any schema change touches it. A new
                // database is validated only at the end, once it has its tables.
                BackupService.ValidateCurrentDatabase();
            }
            using SqliteConnection connection = OpenConnection(!databaseExists);

            // CREATE TABLE IF NOT EXISTS leaves an older Tasks table unchanged. The EnsureColumn
            // calls below therefore add each column that later code reads, so new and upgraded
            // databases end up with the same columns.
            ExecuteSql(
                connection,
                @"
                CREATE TABLE IF NOT EXISTS Tasks (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Title TEXT NOT NULL,
                    Deadline TEXT NOT NULL,
                    IsCompleted INTEGER NOT NULL DEFAULT 0,
                    NextReminder TEXT,
                    SeriesId INTEGER,
                    OccurrenceIndex INTEGER,
                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                    Priority INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT
                );");

            EnsureColumn(
                connection,
                "Tasks",
                "NextReminder",
                "TEXT");

            EnsureColumn(
                connection,
                "Tasks",
                "SeriesId",
                "INTEGER");

            EnsureColumn(
                connection,
                "Tasks",
                "OccurrenceIndex",
                "INTEGER");

            EnsureColumn(
                connection,
                "Tasks",
                "IsDeleted",
                "INTEGER NOT NULL DEFAULT 0");

            // Priority defaults to 1, which ReadPriority maps to Normal, so tasks from before
            // priorities existed load as Normal.
            EnsureColumn(
                connection,
                "Tasks",
                "Priority",
                "INTEGER NOT NULL DEFAULT 1");

            EnsureColumn(
                connection,
                "Tasks",
                "CreatedAt",
                "TEXT");

            ExecuteSql(
                connection,
                @"
                CREATE TABLE IF NOT EXISTS RecurrenceSeries (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Title TEXT NOT NULL,
                    FirstDeadline TEXT NOT NULL,
                    RecurrenceType TEXT NOT NULL,
                    NextIndex INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Priority INTEGER NOT NULL DEFAULT 1
                );");

            // IsActive defaults to 1, so series created before the column existed stay active and
            // keep being expanded by EnsureOccurrences.
            EnsureColumn(
                connection,
                "RecurrenceSeries",
                "IsActive",
                "INTEGER NOT NULL DEFAULT 1");

            EnsureColumn(
                connection,
                "RecurrenceSeries",
                "Priority",
                "INTEGER NOT NULL DEFAULT 1");
            // This partial unique index lets each series hold only one row per occurrence index,
            // while tasks without a series (SeriesId NULL) are not constrained. EnsureOccurrences
            // depends on it: its INSERT OR IGNORE turns a repeated index into a no-op instead of a
            // duplicate task.
            ExecuteSql(
                connection,
                @"
                CREATE UNIQUE INDEX IF NOT EXISTS
                    IX_Tasks_SeriesOccurrence
                ON Tasks(SeriesId, OccurrenceIndex)
                WHERE SeriesId IS NOT NULL;");
            ExecuteSql(
                connection,
                @"
                CREATE TABLE IF NOT EXISTS AppSettings (
                    SettingKey TEXT PRIMARY KEY,
                    SettingValue TEXT NOT NULL
                );");
            // Backfills the reminder time for open tasks whose NextReminder is NULL, such as rows
            // created before the column existed, so they are scheduled from their deadline.
            // Completed and deleted tasks are left alone.
            ExecuteSql(
                connection,
                @"
                UPDATE Tasks
                SET NextReminder = Deadline
                WHERE IsCompleted = 0
                  AND IsDeleted = 0
                  AND NextReminder IS NULL;");
            // The final validation runs on the upgraded schema; an exception here or earlier
            // propagates to the caller.
            BackupService.ValidateCurrentDatabase();
        }

        private ReminderSettings LoadSettingsFromDatabase()
        {
            // Starts from a default ReminderSettings and overwrites only the fields whose stored
            // value passes its check. Missing keys, unknown keys and invalid values all leave the
            // default in place. For example, a stored RepeatMinutes of 7 fails
            // IsAllowedMinuteValue and is ignored.
            ReminderSettings settings = new ReminderSettings();
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = @"
                SELECT SettingKey, SettingValue
                FROM AppSettings;";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string key = reader.GetString(0);
                string value = reader.GetString(1);
                if (key == "RepeatMinutes"
                    && int.TryParse(value, out int repeatMinutes)
                    && IsAllowedMinuteValue(repeatMinutes))
                {
                    settings.RepeatMinutes = repeatMinutes;
                    continue;
                }
                if (key == "SnoozeMinutes"
                    && int.TryParse(value, out int snoozeMinutes)
                    && IsAllowedMinuteValue(snoozeMinutes))
                {
                    settings.SnoozeMinutes = snoozeMinutes;
                    continue;
                }
                if (key == "NotificationSpacingSeconds"
                    && int.TryParse(value, out int spacingSeconds)
                    && IsAllowedSpacingValue(spacingSeconds))
                {
                    settings.SpacingSeconds = spacingSeconds;
                    continue;
                }

                // Enum.TryParse also accepts numeric text such as "42", so IsDefined rejects
                // numbers that match no named sort field.
                if (key == "TaskSortField"
                    && Enum.TryParse(value, out TaskSortField sortField)
                    && Enum.IsDefined(sortField))
                {
                    settings.SortField = sortField;
                    continue;
                }

                if (key == "TaskSortDescending" && (value == "0" || value == "1"))
                {
                    settings.SortDescending = value == "1";
                    continue;
                }

                // A stored value other than "0" or "1" leaves the default untouched.
                // QuietHoursEnabled below differs: any value other than "1" means false.
                if (key == "SoundEnabled")
                {
                    if (value == "1")
                    {
                        settings.SoundEnabled = true;
                    }
                    else if (value == "0")
                    {
                        settings.SoundEnabled = false;
                    }
                    continue;
                }

                if (key == "QuietHoursEnabled")
                {
                    settings.QuietHoursEnabled = value == "1";
                    continue;
                }

                if (key == "QuietHoursStart"
                    && TimeOnly.TryParseExact(
                        value,
                        "HH:mm",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out TimeOnly quietStart))
                {
                    settings.QuietHoursStart = quietStart;
                    continue;
                }

                if (key == "QuietHoursEnd"
                    && TimeOnly.TryParseExact(
                        value,
                        "HH:mm",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out TimeOnly quietEnd))
                {
                    settings.QuietHoursEnd = quietEnd;
                    continue;
                }

                // SaveSettingsToDatabase writes an empty string when no timestamp is set. The
                // exact parse rejects that value, so the property keeps its default.
                if (key == "QuietHoursEnabledSince"
                    && DateTime.TryParseExact(
                        value,
                        "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime quietSince))
                {
                    settings.QuietHoursEnabledSince = quietSince;
                }
            }

            return settings;
        }

        /// <summary>
        /// This whitelist of minute values is checked both when loading and when saving. A value
        /// outside it is never accepted from storage or from the form.
        /// </summary>
        private static bool IsAllowedMinuteValue(int value)
        {
            return value == 5 || value == 10 || value == 15 || value == 30 || value == 60;
        }

        /// <summary>
        /// The whitelist for the spacing between notifications, in seconds.
        /// </summary>
        private static bool IsAllowedSpacingValue(int value)
        {
            return value == 1 || value == 3 || value == 5 || value == 10;
        }

        /// <summary>
        /// Writes every setting key in a single transaction. If any upsert throws, the transaction
        /// is disposed without Commit and rolled back, so AppSettings never holds a mix of old and
        /// new values. All keys are rewritten on each save, including those this form does not
        /// edit.
        /// </summary>
        private void SaveSettingsToDatabase(ReminderSettings settings)
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();

            Dictionary<string, string> values = new Dictionary<string, string>
            {
                ["RepeatMinutes"] = settings.RepeatMinutes.ToString(CultureInfo.InvariantCulture),
                ["SnoozeMinutes"] = settings.SnoozeMinutes.ToString(CultureInfo.InvariantCulture),
                ["NotificationSpacingSeconds"] = settings.SpacingSeconds.ToString(CultureInfo.InvariantCulture),
                ["TaskSortField"] = settings.SortField.ToString(),
                ["TaskSortDescending"] = settings.SortDescending ? "1" : "0",
                ["SoundEnabled"] = settings.SoundEnabled ? "1" : "0",
                ["QuietHoursEnabled"] = settings.QuietHoursEnabled ? "1" : "0",
                ["QuietHoursStart"] = settings.QuietHoursStart.ToString("HH:mm", CultureInfo.InvariantCulture),
                ["QuietHoursEnd"] = settings.QuietHoursEnd.ToString("HH:mm", CultureInfo.InvariantCulture)
            };

            // A missing timestamp is still written, as an empty value, so a timestamp saved
            // earlier is overwritten instead of being kept.
            values["QuietHoursEnabledSince"] = settings.QuietHoursEnabledSince.HasValue
                ? FormatDate(settings.QuietHoursEnabledSince.Value)
                : "";

            foreach (KeyValuePair<string, string> item in values)
            {
                using SqliteCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                // The upsert adds a row the first time a key is saved and later updates only its
                // value. Because SettingKey is the primary key, each key has exactly one row.
                command.CommandText = @"
                    INSERT INTO AppSettings (
                        SettingKey,
                        SettingValue
                    )
                    VALUES (
                        $key,
                        $value
                    )
                    ON CONFLICT(SettingKey)
                    DO UPDATE SET
                        SettingValue = excluded.SettingValue;";
                command.Parameters.AddWithValue("$key", item.Key);
                command.Parameters.AddWithValue("$value", item.Value);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Copies _settings into the settings controls. Sort settings are not shown here; they are
        /// handled by UpdateTaskSortControls.
        /// </summary>
        private void ApplySettingsToControls()
        {
            SelectComboByTag(RepeatIntervalInput, _settings.RepeatMinutes);
            SelectComboByTag(SnoozeIntervalInput, _settings.SnoozeMinutes);
            SelectComboByTag(NotificationSpacingInput, _settings.SpacingSeconds);
            NotificationSoundInput.IsChecked =
                _settings.SoundEnabled;
            QuietHoursEnabledInput.IsChecked =
                _settings.QuietHoursEnabled;
            QuietHoursStartInput.Text =
                _settings.QuietHoursStart.ToString("HH:mm", CultureInfo.InvariantCulture);
            QuietHoursEndInput.Text =
                _settings.QuietHoursEnd.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Selects the item whose Tag text equals the value in invariant form; for example, 15
        /// matches an item tagged "15". If no item matches, the current selection is left as it
        /// was.
        /// </summary>
        private static void SelectComboByTag(ComboBox combo, int value)
        {
            foreach (object? item in combo.Items)
            {
                if (item is ComboBoxItem comboItem
                    && comboItem.Tag?.ToString() == value.ToString(CultureInfo.InvariantCulture))
                {
                    combo.SelectedItem = comboItem;
                    return;
                }
            }
        }

        /// <summary>
        /// Throws when nothing is selected or the selected Tag is not an integer.
        /// SaveSettings_Click catches the exception and shows it as a save error.
        /// </summary>
        private static int ReadComboValue(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem comboItem
                && int.TryParse(
                    comboItem.Tag?.ToString(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int value))
            {
                return value;
            }

            throw new InvalidOperationException(
                "Wybierz poprawną wartość ustawienia.");
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sort field and direction are copied from the current settings because this
                // form does not edit them; without the copy, saving would reset sorting to the
                // defaults. Reading the combos or parsing the quiet-hours text can throw, which
                // skips everything that follows.
                ReminderSettings selectedSettings = new ReminderSettings
                {
                    SortField = _settings.SortField,
                    SortDescending = _settings.SortDescending,
                    RepeatMinutes = ReadComboValue(
                        RepeatIntervalInput),
                    SnoozeMinutes = ReadComboValue(
                        SnoozeIntervalInput),
                    SpacingSeconds = ReadComboValue(
                        NotificationSpacingInput),
                    SoundEnabled =
                        NotificationSoundInput.IsChecked == true,

                    QuietHoursEnabled =
                        QuietHoursEnabledInput.IsChecked == true,

                    QuietHoursStart =
                        ParseQuietHoursTime(
                            QuietHoursStartInput.Text,
                            "od"),

                    QuietHoursEnd =
                        ParseQuietHoursTime(
                            QuietHoursEndInput.Text,
                            "do")
                };

                // When quiet hours are on, equal start and end times would give a window with no
                // usable length, so the combination is rejected before anything is saved.
                if (selectedSettings.QuietHoursEnabled
                    && selectedSettings.QuietHoursStart ==
                       selectedSettings.QuietHoursEnd)
                {
                    throw new InvalidOperationException(
                        "Początek i koniec trybu ciszy muszą być różnymi godzinami.");
                }

                if (selectedSettings.QuietHoursEnabled)
                {
                    // The activation timestamp restarts when quiet hours go from off to on, or
                    // when either boundary changes. Otherwise the earlier timestamp is kept. For
                    // example, re-saving an unchanged 22:00–07:00 window keeps its original time,
                    // while changing the end to 06:00 stamps the current time.
                    bool firstActivation =
                        !_settings.QuietHoursEnabled
                        || _settings.QuietHoursStart
                           != selectedSettings.QuietHoursStart
                        || _settings.QuietHoursEnd
                           != selectedSettings.QuietHoursEnd;

                    selectedSettings.QuietHoursEnabledSince =
                        firstActivation
                            ? DateTime.Now
                            : _settings.QuietHoursEnabledSince ?? DateTime.Now;
                }
                // The combo values are checked again against the same whitelists the loader uses,
                // since a combo item's Tag could hold any integer.
                if (!IsAllowedMinuteValue(selectedSettings.RepeatMinutes)
                || !IsAllowedMinuteValue(selectedSettings.SnoozeMinutes)
                || !IsAllowedSpacingValue(selectedSettings.SpacingSeconds))
                {
                    throw new InvalidOperationException("Wybrano nieobsługiwaną wartość.");
                }

                // _settings is replaced only after the database write succeeds. If the write
                // fails, the catch block runs and the in-memory settings still match what is
                // stored.
                SaveSettingsToDatabase(selectedSettings);
                _settings = selectedSettings;
                SettingsStatusText.Text = "Ustawienia zostały zapisane.";
            }
            catch (Exception exception)
            {
                ShowError("Nie udało się zapisać ustawień.", exception);
            }
        }

        private void ResetSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The defaults are persisted first. The controls, the sort controls and the list
                // order are refreshed only once the save succeeds.
                ReminderSettings defaults = new ReminderSettings();
                SaveSettingsToDatabase(defaults);
                _settings = defaults;
                ApplySettingsToControls();
                UpdateTaskSortControls();
                ApplyTaskSorting();
                SettingsStatusText.Text = "Przywrócono ustawienia domyślne.";
            }
            catch (Exception exception)
            {
                ShowError("Nie udało się przywrócić ustawień.", exception);
            }
        }

        /// <summary>
        /// Returns null when no series has the given id and throws when the stored recurrence name
        /// cannot be parsed. Unlike EnsureOccurrences, it accepts None and also returns inactive
        /// series.
        /// </summary>
        private SeriesDefinition? ReadSeries(long seriesId)
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = @"
                SELECT
                    Id,
                    Title,
                    FirstDeadline,
                    RecurrenceType,
                    NextIndex,
                    IsActive,
                    Priority
                FROM RecurrenceSeries
                WHERE Id = $id;";
            command.Parameters.AddWithValue("$id", seriesId);

            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            if (!Enum.TryParse(
                reader.GetString(3),
                out RecurrenceType recurrence))
            {
                throw new InvalidOperationException(
                    "Nieprawidłowy rodzaj powtarzania.");
            }

            return new SeriesDefinition
            {
                Id = reader.GetInt64(0),
                Title = reader.GetString(1),
                FirstDeadline = ParseDate(reader.GetString(2)),
                Recurrence = recurrence,
                NextIndex = reader.GetInt32(4),
                IsActive = reader.GetInt64(5) == 1,
                Priority = ReadPriority(reader.GetInt64(6))
            };
        }

        /// <summary>
        /// Turns each active recurrence series into concrete rows in Tasks. Invalid series data
        /// throws before anything is inserted, because every series is read and checked before the
        /// insert loop begins.
        /// </summary>
        private void EnsureOccurrences()
        {
            using SqliteConnection connection = OpenConnection();
            List<SeriesDefinition> series =
                new List<SeriesDefinition>();

            using (SqliteCommand listCommand = connection.CreateCommand())
            {
                listCommand.CommandText = @"
                    SELECT
                        Id,
                        Title,
                        FirstDeadline,
                        RecurrenceType,
                        NextIndex,
                        IsActive,
                        Priority
                    FROM RecurrenceSeries
                    WHERE IsActive = 1
                    ORDER BY Id;";

                using SqliteDataReader reader =
                    listCommand.ExecuteReader();

                while (reader.Read())
                {
                    if (!Enum.TryParse(
                        reader.GetString(3),
                        out RecurrenceType recurrence)
                        || recurrence == RecurrenceType.None)
                    {
                        throw new InvalidOperationException(
                            "Nieprawidłowy rodzaj powtarzania.");
                    }

                    series.Add(new SeriesDefinition
                    {
                        Id = reader.GetInt64(0),
                        Title = reader.GetString(1),
                        FirstDeadline =
                            ParseDate(reader.GetString(2)),
                        Recurrence = recurrence,
                        NextIndex = reader.GetInt32(4),
                        IsActive = true,
                        Priority = ReadPriority(reader.GetInt64(6))
                    });
                }
            }

            // The horizon is the last tick of the 14th day after today. For example, if today is
            // the 1st, the horizon is 23:59:59.9999999 on the 15th.
            DateTime horizon = DateTime.Today
                .AddDays(15)
                .AddTicks(-1);

            foreach (SeriesDefinition definition in series)
            {
                // The generator is given the later of the series' first deadline and the horizon,
                // so a series that starts after the horizon is still passed its own first date.
                DateTime startDate =
                    definition.FirstDeadline > horizon
                        ? definition.FirstDeadline
                        : horizon;

                using SqliteTransaction transaction =
                    connection.BeginTransaction();

                // Occurrence indices are counted from 0 on every run, in the order the generator
                // yields dates. A given date therefore always gets the same index, as long as the
                // series' first deadline and recurrence type stay the same.
                int nextIndex = 0;

                foreach (DateTime occurrence in
                    RecurrenceCalculator.Generate(
                        definition.FirstDeadline,
                        definition.Recurrence,
                        startDate))
                {
                    // Indices below the stored NextIndex were handled on an earlier run and are
                    // skipped. For example, with NextIndex 3 and five dates yielded, only indices
                    // 3 and 4 are inserted, and NextIndex becomes 5.
                    if (nextIndex >= definition.NextIndex)
                    {
                        using SqliteCommand insertCommand =
                            connection.CreateCommand();

                        insertCommand.Transaction = transaction;
                        // INSERT OR IGNORE together with the unique (SeriesId, OccurrenceIndex)
                        // index means an existing row is never duplicated. That includes a row
                        // that has since been soft-deleted, so a deleted occurrence is not
                        // recreated.
                        insertCommand.CommandText = @"
                            INSERT OR IGNORE INTO Tasks (
                                Title,
                                Deadline,
                                IsCompleted,
                                NextReminder,
                                SeriesId,
                                OccurrenceIndex,
                                IsDeleted,
                                Priority,
                                CreatedAt
                            )
                            VALUES (
                                $title,
                                $deadline,
                                0,
                                $next,
                                $seriesId,
                                $index,
                                0,
                                $priority,
                                $createdAt
                            );";

                        insertCommand.Parameters.AddWithValue(
                            "$title",
                            definition.Title);

                        insertCommand.Parameters.AddWithValue(
                            "$deadline",
                            FormatDate(occurrence));

                        // A new occurrence's first reminder is set to its deadline, in the same
                        // way as the backfill in InitializeDatabase.
                        insertCommand.Parameters.AddWithValue(
                            "$next",
                            FormatDate(occurrence));

                        insertCommand.Parameters.AddWithValue(
                            "$seriesId",
                            definition.Id);

                        insertCommand.Parameters.AddWithValue(
                            "$index",
                            nextIndex);

                        insertCommand.Parameters.AddWithValue(
                            "$priority",
                            (int)definition.Priority);

                        insertCommand.Parameters.AddWithValue(
                            "$createdAt",
                            FormatDate(DateTime.Now));

                        insertCommand.ExecuteNonQuery();
                    }

                    nextIndex++;
                }

                // NextIndex only ever moves forward. It is written in the same transaction as the
                // inserts, so the two either commit together or roll back together.
                if (nextIndex > definition.NextIndex)
                {
                    using SqliteCommand updateCommand =
                        connection.CreateCommand();

                    updateCommand.Transaction = transaction;
                    updateCommand.CommandText = @"
                        UPDATE RecurrenceSeries
                        SET NextIndex = $nextIndex
                        WHERE Id = $id;";

                    updateCommand.Parameters.AddWithValue(
                        "$nextIndex",
                        nextIndex);

                    updateCommand.Parameters.AddWithValue(
                        "$id",
                        definition.Id);

                    updateCommand.ExecuteNonQuery();
                }

                // Each series commits on its own. If a later series fails, the occurrences already
                // committed for earlier series are kept.
                transaction.Commit();
            }
        }

        private void LoadTasks()
        {
            // Handlers are detached before the entries are dropped, so discarded entries no longer
            // call Task_PropertyChanged when they change.
            foreach (TaskEntry existingTask in _tasks)
            {
                existingTask.PropertyChanged -= Task_PropertyChanged;
            }

            _tasks.Clear();

            using SqliteConnection connection = OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            // The LEFT JOIN keeps tasks that have no series, and for those the RecurrenceType
            // column is NULL. Soft-deleted rows are filtered out here and never reach the list.
            command.CommandText = @"
                SELECT
                    t.Id,
                    t.Title,
                    t.Deadline,
                    t.IsCompleted,
                    t.NextReminder,
                    t.SeriesId,
                    r.RecurrenceType,
                    t.Priority,
                    t.CreatedAt
                FROM Tasks t
                LEFT JOIN RecurrenceSeries r
                    ON r.Id = t.SeriesId
                WHERE t.IsDeleted = 0
                ORDER BY t.Deadline, t.Id;";

            using SqliteDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                RecurrenceType recurrence = RecurrenceType.None;

                // NULL means a one-off task, which stays None. If TryParse fails, recurrence is
                // set to the enum's default value.
                if (!reader.IsDBNull(6))
                {
                    Enum.TryParse(
                        reader.GetString(6),
                        out recurrence);
                }

                TaskEntry task = new TaskEntry
                {
                    Id = reader.GetInt64(0),
                    Title = reader.GetString(1),
                    Deadline = ParseDate(reader.GetString(2)),
                    IsCompleted = reader.GetInt64(3) == 1,
                    NextReminderAt =
                        reader.IsDBNull(4)
                            ? null
                            : ParseDate(reader.GetString(4)),
                    SeriesId =
                        reader.IsDBNull(5)
                            ? null
                            : reader.GetInt64(5),
                    Recurrence = recurrence,
                    Priority = ReadPriority(reader.GetInt64(7)),
                    CreatedAt =
                        reader.IsDBNull(8)
                            ? null
                            : ParseDate(reader.GetString(8))
                };

                // Rows already come back in Deadline, Id order, so each insertion goes after the
                // existing entries. The sorted insert still keeps the list correct if that order
                // differs.
                AddToList(task);
            }

            RefreshTaskView();
        }
        /// <summary>
        /// Every task that enters _tasks through here gets exactly one PropertyChanged
        /// subscription; LoadTasks removes it again.
        /// </summary>
        private void AddToList(TaskEntry task)
        {
            task.PropertyChanged += Task_PropertyChanged;

            InsertTaskSorted(task);
        }

        /// <summary>
        /// A linear scan that stops at the first entry with a later deadline, or the same deadline
        /// and a larger Id. For example, with a list of (10:00, Id 5), (12:00, Id 2), (12:00, Id
        /// 7), a task at 12:00 with Id 4 goes at index 2. This is the same order as the SQL ORDER
        /// BY Deadline, Id.
        /// </summary>
        private void InsertTaskSorted(TaskEntry task)
        {
            int insertionIndex = 0;

            while (insertionIndex < _tasks.Count)
            {
                TaskEntry currentTask = _tasks[insertionIndex];

                if (currentTask.Deadline > task.Deadline
                    || (currentTask.Deadline == task.Deadline
                        && currentTask.Id > task.Id))
                {
                    break;
                }

                insertionIndex++;
            }

            _tasks.Insert(insertionIndex, task);
        }

        /// <summary>
        /// Moves a task whose deadline has changed by removing it and reinserting it at the sorted
        /// position, then refreshes the view.
        /// </summary>
        private void ResortTask(TaskEntry task)
        {
            _tasks.Remove(task);
            InsertTaskSorted(task);
            RefreshTaskView();
        }

        private RecurrenceType GetSelectedRecurrence()
        {
            // Reads the recurrence from the selected item's Tag instead of its position. Anything
            // unparsable, or no selection, counts as None.
            if (RecurrenceInput.SelectedItem is ComboBoxItem item
                && item.Tag is string value
                && Enum.TryParse(value, out RecurrenceType recurrence))
            {
                return recurrence;
            }

            return RecurrenceType.None;
        }

        private void SetRecurrenceInput(RecurrenceType recurrence)
        {
            // Selects by position, so it relies on the combo listing None, Daily, Weekly and
            // Monthly at indices 0 to 3. Any other value falls back to index 0.
            RecurrenceInput.SelectedIndex =
                recurrence switch
                {
                    RecurrenceType.Daily => 1,
                    RecurrenceType.Weekly => 2,
                    RecurrenceType.Monthly => 3,
                    _ => 0
                };
        }

        /// <summary>
        /// Converts the stored integer to a priority: 0 is Low, 2 is High, and every other value,
        /// including the schema default of 1, is Normal.
        /// </summary>
        private static TaskPriority ReadPriority(long value)
        {
            return value switch
            {
                0 => TaskPriority.Low,
                2 => TaskPriority.High,
                _ => TaskPriority.Normal
            };
        }

        private TaskPriority GetSelectedPriority()
        {
            // Maps the combo position to a priority. No selection (index -1) throws instead of
            // quietly picking a default.
            return TaskPriorityInput.SelectedIndex switch
            {
                0 => TaskPriority.Low,
                1 => TaskPriority.Normal,
                2 => TaskPriority.High,
                _ => throw new InvalidOperationException(
                    "Wybierz priorytet zadania.")
            };
        }
    }
}
