/*
 * Edits one time entry: client, project typed by name, an optional user, a day with start time, an
 * end date and end time, and a description. Choosing a client refills the project list, typed
 * project text updates a note under it, and any change to the day or the times redraws a duration
 * summary. Changing the day moves the end date by the same number of days. Saving checks the
 * input, makes a missing project through the create callback when there is one, then awaits the
 * save callback and closes with OK only if that returns true.
 */
using System.Globalization;
using Work.Model;
using Work.Storage;
using Work.Time;

namespace Work.App;

/// <summary>Edits one work entry.</summary>
sealed class EntryDialog : AppForm
{
    readonly DateTimePicker _date, _start, _endDate, _end;
    readonly ComboBox _contract, _project, _user;
    readonly TextBox _description;
    readonly Label _summary, _projectNote;
    /// <summary>
    /// Returns whether the entry was stored; false leaves the dialog open.
    /// </summary>
    readonly Func<EntryInput, Task<bool>> _save;
    /// <summary>
    /// Null when the user's role cannot make projects.
    /// </summary>
    readonly Func<Contract, string, Task<Project?>>? _createProject;
    /// <summary>
    /// A copy, so that projects made during saving can be added.
    /// </summary>
    readonly List<Project> _projects;
    /// <summary>
    /// The entry's own project, which stays listed even when it is inactive.
    /// </summary>
    readonly long? _keepProject;

    public EntryDialog(string title, IReadOnlyList<Contract> contracts, IReadOnlyList<Project> projects,
        long? projectId, long? contractId, DateTime start, DateTime end, string description,
        IReadOnlyList<UserChoice> users, long userId,
        Func<Contract, string, Task<Project?>>? createProject, Func<EntryInput, Task<bool>> save)
    {
        _save = save;
        _createProject = createProject;
        _projects = projects.ToList();
        _keepProject = projectId;
        // The extra 32 pixels of height make room for the "For" row, which appears only when users
        // are offered.
        Ui.BeginInit(this, title, 520, users.Count > 0 ? 432 : 400);
        var rows = new Rows(this, 90);
        var heading = rows.Heading(start.ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture));
        _date = rows.Add("Day", new DateTimePicker { Format = DateTimePickerFormat.Long, Value = start.Date }, 250);
        // The client comes first: choosing it narrows the project list to its own projects.
        _contract = rows.Add("Client", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 300);
        _contract.Items.AddRange(contracts.Select(c => new ContractChoice(c)).ToArray());
        var project = _projects.FirstOrDefault(p => p.Id == projectId);
        // The client of the entry's project wins, then the given contractId, then the first
        // client; with no clients at all nothing is selected.
        _contract.SelectedItem = _contract.Items.Cast<ContractChoice>()
            .FirstOrDefault(c => c.Contract.Id == (project?.ContractId ?? contractId))
            ?? (_contract.Items.Count > 0 ? _contract.Items[0] : null);
        _project = rows.Add("Project", new ComboBox
        {
            // The name can be typed: a name that is not there yet becomes a new project.
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems
        }, 300);
        _projectNote = Ui.NewNote("", rows.Field, rows.Y - 6, 400, 18);
        Controls.Add(_projectNote);
        rows.Y += 14;
        FillProjects();
        // The project name is filled in only if its client ended up selected; otherwise the
        // project box starts empty.
        if (project != null && project.ContractId == SelectedContract?.Id) _project.Text = project.Name;
        // Created even when there are no users, so SaveAsync reads a null selection and passes no
        // user.
        _user = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        if (users.Count > 0)
        {
            rows.Add("For", _user, 250);
            _user.Items.AddRange(users.ToArray());
            _user.SelectedItem = users.FirstOrDefault(u => u.Id == userId) ?? users[0];
        }

        _start = rows.Add("Start", TimePicker(start), 90);
        var y = rows.Y;
        _end = rows.Add("End", TimePicker(end), 90);
        // The end date sits beside the end time, on that row's y.
        _endDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = end.Date, Location = new Point(_end.Right + 8, y), Width = 120 };
        Controls.Add(_endDate);
        _summary = Ui.NewNote("", rows.Field, rows.Y - 4, 400, 18);
        Controls.Add(_summary);
        rows.Y += 20;
        _description = rows.Add("Description", new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Text = description }, 400, 110);

        var (ok, _) = Ui.OkCancel(this, "Save", rows.Y);
        // None keeps the button from closing the form before the asynchronous save; the form
        // closes only when DialogResult is set after a successful save.
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) => await SaveAsync(ok);
        // Another client brings another project list, and the typed project is cleared.
        _contract.SelectedIndexChanged += (_, _) => { FillProjects(); _project.Text = ""; NoteProject(); };
        _project.TextChanged += (_, _) => NoteProject();
        var lastDay = _date.Value.Date;
        _date.ValueChanged += (_, _) =>
        {
            // The end date shifts by the same number of days as the day: an entry from Monday to
            // Tuesday, moved to Wednesday, ends on Thursday.
            _endDate.Value = _endDate.Value.Date + (_date.Value.Date - lastDay);
            lastDay = _date.Value.Date;
            heading.Text = _date.Value.ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture);
            Summarize();
        };
        _start.ValueChanged += (_, _) => Summarize();
        _end.ValueChanged += (_, _) => Summarize();
        _endDate.ValueChanged += (_, _) => Summarize();
        Summarize();
        NoteProject();
        Ui.EndInit(this);
        // Focus goes to the project box when it is empty, and otherwise to the description.
        ActiveControl = _project.Text.Length == 0 ? _project : _description;
    }

    Contract? SelectedContract => (_contract.SelectedItem as ContractChoice)?.Contract;

    /// <summary>The selected client's projects: the active ones, plus the one being edited
    /// whatever its state.</summary>
    IEnumerable<Project> ClientProjects() => _projects
        .Where(p => p.ContractId == SelectedContract?.Id && (p.Active || p.Id == _keepProject))
        .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// The list holds names only, so a project is matched back by name in Typed.
    /// </summary>
    void FillProjects()
    {
        _project.BeginUpdate();
        _project.Items.Clear();
        _project.Items.AddRange(ClientProjects().Select(p => p.Name).ToArray());
        _project.EndUpdate();
    }

    /// <summary>The client's project whose name matches the typed text, ignoring case and
    /// surrounding spaces. <c>null</c>: no such project.</summary>
    Project? Typed() => ClientProjects().FirstOrDefault(p =>
        string.Equals(p.Name.Trim(), _project.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// The note is blank when nothing is typed, when the name matches, or when no client is chosen;
    /// otherwise it tells whether a new project will be made, shown in red when it cannot be.
    /// </summary>
    void NoteProject()
    {
        var asked = _project.Text.Trim();
        _projectNote.ForeColor = Ui.Muted;
        _projectNote.Text = asked.Length == 0 || Typed() != null || SelectedContract == null
            ? ""
            : _createProject == null
                ? "There is no project of that name, and your role cannot make one."
                : "New project of " + SelectedContract.Name + " - made when the time is saved.";
        if (_createProject == null && _projectNote.Text.Length > 0) _projectNote.ForeColor = Ui.Bad;
    }

    static DateTimePicker TimePicker(DateTime value) =>
        new() { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Value = DateTime.Today + value.TimeOfDay };

    /// <summary>
    /// Seconds are dropped; the date comes from the Day picker, not from the time picker.
    /// </summary>
    DateTime Start => _date.Value.Date + new TimeSpan(_start.Value.Hour, _start.Value.Minute, 0);
    DateTime End => TimeSplit.EndOf(Start, DateOnly.FromDateTime(_endDate.Value), new TimeOnly(_end.Value.Hour, _end.Value.Minute));

    void Summarize()
    {
        var start = Start;
        var end = End;
        if (end <= start)
        {
            _summary.Text = "The end is before the start."; _summary.ForeColor = Ui.Bad; return;
        }
        // Whole minutes between start and end.
        var minutes = (long)(end - start).TotalMinutes;
        var first = DateOnly.FromDateTime(start);
        // One minute is taken off the end, so an end at midnight does not count the next day:
        // 22:00 to 00:00 gives one day, while 22:00 to 02:00 gives two.
        var last = DateOnly.FromDateTime(end.AddMinutes(-1));
        var days = last.DayNumber - first.DayNumber + 1;
        _summary.ForeColor = Ui.Muted;
        _summary.Text = TimeSplit.Duration(minutes) + " h" +
            (days > 1 ? $", ends {end:ddd} - kept as {days} parts, one for each day" : "");
    }

    async Task SaveAsync(Button ok)
    {
        var contract = SelectedContract;
        if (contract == null) { Dialogs.Warn(this, "Choose the client the time is for. Add one first under Manage, Contracts."); return; }
        var asked = _project.Text.Trim();
        if (asked.Length == 0) { Dialogs.Warn(this, "Type the project the time is for: one of the client's, or a new one."); return; }
        // Checked again here because the summary only warns and does not block saving.
        if (End <= Start) { Dialogs.Warn(this, "The end is before the start."); return; }
        var user = (_user.SelectedItem as UserChoice)?.Id;
        // Disabled while the awaits run so a second click cannot save twice; the finally block
        // turns it back on, even after an early return.
        ok.Enabled = false;
        try
        {
            // An existing project takes the time; otherwise a new one is made under the
            // selected client.
            var target = Typed();
            if (target == null)
            {
                if (_createProject == null)
                {
                    Dialogs.Warn(this, contract.Name + " has no project called " + asked + ", and your role cannot make one. Choose one of its projects.");
                    return;
                }
                target = await _createProject(contract, asked);
                // A null project means none was made; the dialog stays open.
                if (target == null) return;
                _projects.Add(target);
                FillProjects();
                // The new project is added to the list and its stored name is put in the box, so
                // if saving fails and the user tries again, Typed finds it instead of making it a
                // second time.
                _project.Text = target.Name;
            }
            if (await _save(new EntryInput(target.Id, Start, End, _description.Text, user)))
                DialogResult = DialogResult.OK;
        }
        finally { ok.Enabled = true; }
    }

    public sealed record UserChoice(long Id, string Name)
    {
        /// <summary>
        /// The drop-down shows ToString, so this returns the user's name.
        /// </summary>
        public override string ToString() => Name;
    }

    // The drop-down shows each item's ToString, so the client's name is returned here.
    sealed record ContractChoice(Contract Contract)
    {
        public override string ToString() => Contract.Name;
    }
}
