/*
 * Two list windows over an IWorkStore: one for the holidays of a chosen year and one for the users
 * who sign in. Each subclasses ListWindow, which gets its rows from LoadAsync, turns each item
 * into cells with Cells, and uses Same to find an item again after a reload. Buttons run async
 * store calls wrapped in Dialogs.Try. When a call succeeds, the window sets Changed and reloads,
 * sometimes reselecting the affected item. Holiday edits are enabled only when the store grants
 * the holidays permission.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Work.Model;
using Work.Storage;
using Work.Time;

namespace Work.App;

/// <summary>Holidays for a year; adding and deleting them needs the holiday permission.</summary>
sealed class HolidaysWindow : ListWindow<Holiday>
{
  readonly IWorkStore _store;
  readonly NumericUpDown _year;

  public HolidaysWindow(IWorkStore store, int year)
    : base("Holidays", 600, 460, [("Day", 150), ("Holiday", 260)])
  {
    _store = store;
    // The permission is checked once, at construction, so the buttons keep this enabled state for
    // the life of the window.
    var edit = store.Can("holidays.manage");
    // Minimum and Maximum are set before Value. A year outside 2000 to 2100 makes the Value setter
    // throw.
    _year = new NumericUpDown { Minimum = 2000, Maximum = 2100, Value = year, Width = 128,
      Location = new(ClientSize.Width - 140, 12), Anchor = AnchorStyles.Top | AnchorStyles.Right };
    Controls.Add(_year);
    // Changing the year reloads the list, because LoadAsync reads Year every time it runs.
    _year.ValueChanged += async (_, _) => await ReloadAsync();
    AddGap();
    AddGap();
    AddButton("Add...", AddAsync, enabled: edit);
    AddButton("Delete", DeleteAsync, selectionRequired: true, enabled: edit);
    AddGap();
    AddButton("Add Canada's", AddCanadianAsync, enabled: edit);
    Controls.Add(Ui.NewNote("Adds the statutory holidays most provinces keep, for the year shown; remove the ones that are not yours.",
      ClientSize.Width - 140, 200, 128, 110));
    // Controls[^1] is the note that was just added, so the anchor applies to it.
    Controls[^1].Anchor = AnchorStyles.Top | AnchorStyles.Right;
    Done();
  }

  int Year => (int)_year.Value;
  protected override Task<IReadOnlyList<Holiday>> LoadAsync() => _store.HolidaysAsync(Year);
  protected override string[] Cells(Holiday h) => [TimeSplit.ParseDate(h.Date).ToString("ddd, MMM d, yyyy"), h.Name];
  /// <summary>
  /// Items are matched by Id, so the selection is found again after a reload.
  /// </summary>
  protected override bool Same(Holiday a, Holiday b) => a.Id == b.Id;

  async Task AddAsync()
  {
    using var dialog = new AppForm();
    Ui.BeginInit(dialog, "New holiday", 450, 130);
    var rows = new Rows(dialog);
    // The default day uses the shown year and today's month, with the day capped at 28 so the date
    // exists in every month. For example, the 31st becomes the 28th.
    var day = rows.Add<DateTimePicker>("Day", new DateTimePicker { Format = DateTimePickerFormat.Long, Value = new DateTime(Year, DateTime.Today.Month, Math.Min(DateTime.Today.Day, 28)) }, 280);
    var name = rows.Add<TextBox>("Name", Ui.NewText(), 280);
    Ui.OkCancel(dialog, "Add", rows.Y);
    Ui.EndInit(dialog);
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    // The ISO string is both stored and used to reselect the new row after the reload.
    var date = TimeSplit.Iso(DateOnly.FromDateTime(day.Value));
    if (await Dialogs.Try(this, () => _store.AddHolidayAsync(new Holiday { Date = date, Name = name.Text.Trim() })))
    {
      Changed = true;
      await ReloadAsync(h => h.Date == date);
    }
  }

  async Task DeleteAsync()
  {
    if (Selected is { } h && await Dialogs.Try(this, () => _store.DeleteHolidayAsync(h.Id)))
    {
      Changed = true;
      await ReloadAsync();
    }
  }

  /// <summary>Adds this year's Canadian ones the list lacks. An existing day won't be replaced.</summary>
  async Task AddCanadianAsync()
  {
    // Only the year currently loaded is checked. Dates are matched by their exact string.
    var have = Items.Select(h => h.Date).ToHashSet();
    var added = 0;
    // If one add fails, the loop stops there. The holidays added before it stay, and added counts
    // only those.
    await Dialogs.Try(this, async () =>
    {
      foreach (var h in CanadianHolidays.For(Year).Where(h => !have.Contains(h.Date)))
      {
        await _store.AddHolidayAsync(h);
        added++;
      }
    });
    // Changed is set even if a later add failed. The |= keeps an earlier true.
    Changed |= added > 0;
    await ReloadAsync();
  }
}

/// <summary>The people who sign in: add, change, or delete them and set their role.</summary>
sealed class UsersWindow : ListWindow<User>
{
  readonly IWorkStore _store;

  public UsersWindow(IWorkStore store)
    : base("Users", 760, 420, [("Name", 160), ("E-mail", 210), ("Role", 130), ("", 70)])
  {
    _store = store;
    AddButton("Add...", () => EditAsync(null));
    AddButton("Change...", () => EditAsync(Selected), selectionRequired: true);
    AddButton("Delete", DeleteAsync, selectionRequired: true);
    Done();
  }

  protected override Task<IReadOnlyList<User>> LoadAsync() => _store.UsersAsync();
  protected override string[] Cells(User u) =>
    [u.Name, u.Email, Roles.Describe(u.Role).Split(" - ")[0], u.Active ? "" : "inactive"];
  protected override Color? Colour(User item) => item.Active ? null : Ui.Muted;
  protected override bool Same(User a, User b) => a.Id == b.Id;

  /// <param name="user">The one to change, or null for a new one.</param>
  async Task EditAsync(User? user)
  {
    var start = user ?? new User { Role = "worker" };
    using var dialog = new AppForm();
    Ui.BeginInit(dialog, user is null ? "New user" : user.Name, 500, 290);
    var rows = new Rows(dialog);
    var name = rows.Add<TextBox>("Name", Ui.NewText(text: start.Name), 330);
    var email = rows.Add<TextBox>("E-mail", Ui.NewText(text: start.Email), 330);
    var role = rows.Add<ComboBox>("Role", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 330);
    role.Items.AddRange(Roles.All.Select(Roles.Describe).ToArray());
    // An unknown role gives IndexOf -1, so the first role is selected.
    role.SelectedIndex = Math.Max(0, Roles.All.ToList().IndexOf(start.Role));
    var password = rows.Add<TextBox>("Password", Ui.NewText(password: true), 200);
    rows.Note(user is null ? "At least 8 characters. They sign in with their e-mail address and this." : "Leave it empty to keep the password they have.", 30);
    var active = rows.Check("Active (can sign in)", start.Active);
    var save = Ui.OkCancel(dialog, "Save", rows.Y).Item1;
    // With None, Save doesn't close the dialog, so it stays open when the store call fails. Save
    // sets OK only on success.
    save.DialogResult = DialogResult.None;
    async void Save(object? _, EventArgs __)
    {
      // The with-copy keeps start's Id, so an existing user is updated rather than added.
      var changed = start with { Name = name.Text.Trim(), Email = email.Text.Trim(), Role = Roles.All[role.SelectedIndex], Active = active.Checked };
      var saved = changed;
      // An empty box passes null for the password. saved takes the store's returned user so that a
      // new user's Id can be reselected.
      if (!await Dialogs.Try(dialog, async () => saved = await _store.SaveUserAsync(changed, password.Text.Length > 0 ? password.Text : null))) return;
      dialog.DialogResult = DialogResult.OK;
      Changed = true;
      await ReloadAsync(u => u.Id == saved.Id);
    }
    save.Click += Save;
    Ui.EndInit(dialog);
    dialog.ShowDialog(this);
  }

  async Task DeleteAsync()
  {
    // Deleting a user needs both a selection and confirmation.
    if (Selected is not { } user || !Dialogs.Confirm(this, $"Delete the user {user.Name}?")) return;
    if (await Dialogs.Try(this, () => _store.DeleteUserAsync(user.Id)))
    {
      Changed = true;
      await ReloadAsync();
    }
  }
}
