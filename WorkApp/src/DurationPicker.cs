/*
 * Lets the user pick a length in minutes, either from two number boxes for hours and minutes or
 * from twelve preset buttons laid out in rows of four. Pressing a preset, pressing OK or pressing
 * Enter in either box closes the drop-down and then passes the total minutes to the callback given
 * to the constructor. Open places it under a rectangle and puts the focus, with its text selected,
 * in the hours box.
 */
using Work.Time;

namespace Work.App;

/// <summary>Hours and minutes, with the usual lengths one click away, for choosing
/// how long an entry lasts.</summary>
sealed class DurationPicker : ToolStripDropDown
{
    /// <summary>
    /// Preset lengths in minutes; the one at index i goes to column i % 4 and row i / 4, so index 5
    /// (90) sits in column 1 of row 1, at x = 10 + 68 and y = 46 + 32 before scaling.
    /// </summary>
    static readonly int[] Usual = [15, 30, 45, 60, 90, 120, 150, 180, 240, 300, 360, 480];

    /// <summary>
    /// Kept as a field so Open can focus it after showing.
    /// </summary>
    readonly NumericUpDown _hours;

    public DurationPicker(int minutes, Action<int> chosen)
    {
        Padding = Padding.Empty;
        BackColor = Ui.Window;
        var panel = new Panel
        {
            BackColor = Ui.Window,
            ForeColor = Ui.Text,
            Font = Ui.BaseFont,
            Size = new Size(Ui.Px(290), Ui.Px(178))
        };
        // The minutes argument must not be negative, because NumericUpDown rejects a Value below
        // Minimum; 135 splits into 2 here and 15 in the minutes box, and hours are capped at 9999
        // to stay within Maximum.
        _hours = new NumericUpDown { Minimum = 0, Maximum = 9999, Value = Math.Min(9999, minutes / 60), Location = new Point(Ui.Px(62), Ui.Px(10)), Width = Ui.Px(70), TextAlign = HorizontalAlignment.Right };
        // The increment of 5 only sets the arrow step; any typed value from 0 to 59 is kept.
        var minutesBox = new NumericUpDown { Minimum = 0, Maximum = 59, Increment = 5, Value = minutes % 60, Location = new Point(Ui.Px(208), Ui.Px(10)), Width = Ui.Px(70), TextAlign = HorizontalAlignment.Right };
        panel.Controls.Add(new Label { Text = "Hours", AutoSize = true, Location = new Point(Ui.Px(10), Ui.Px(13)) });
        panel.Controls.Add(_hours);
        panel.Controls.Add(new Label { Text = "Minutes", AutoSize = true, Location = new Point(Ui.Px(146), Ui.Px(13)) });
        panel.Controls.Add(minutesBox);

        for (var i = 0; i < Usual.Length; i++)
        {
            // Copied into a loop-local so each button's handler captures its own length rather
            // than the shared loop counter.
            var length = Usual[i];
            var button = new Button
            {
                Text = TimeSplit.Duration(length),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Ui.Text,
                BackColor = Ui.Surface,
                Location = new Point(Ui.Px(10 + i % 4 * 68), Ui.Px(46 + i / 4 * 32)),
                Size = new Size(Ui.Px(62), Ui.Px(28))
            };
            button.FlatAppearance.BorderColor = Ui.Border;
            button.Click += (_, _) => Done(length);
            panel.Controls.Add(button);
        }

        // Closes the drop-down before calling back, so the callback runs with the picker already
        // dismissed.
        void Done(int value)
        {
            Close(ToolStripDropDownCloseReason.ItemClicked);
            chosen(value);
        }

        var ok = new Button { Text = "OK", Location = new Point(Ui.Px(196), Ui.Px(144)), Size = new Size(Ui.Px(82), Ui.Px(28)), FlatStyle = FlatStyle.Flat, ForeColor = Ui.Text };
        ok.FlatAppearance.BorderColor = Ui.Border;
        // Hours and minutes combine into one total, e.g. 2 h and 15 min give 135.
        ok.Click += (_, _) => Done((int)_hours.Value * 60 + (int)minutesBox.Value);
        panel.Controls.Add(ok);
        foreach (var box in new[] { _hours, minutesBox })
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Stops the Enter key from being handled further by the number box once the
                    // value is taken.
                    e.SuppressKeyPress = true;
                    Done((int)_hours.Value * 60 + (int)minutesBox.Value);
                }
            };
        // The whole panel is one hosted item, and AutoSize is off so it keeps the panel's fixed
        // size.
        Items.Add(new ToolStripControlHost(panel) { AutoSize = false, Size = panel.Size, Margin = Padding.Empty, Padding = Padding.Empty });
    }

    /// <summary>Opens below the given rectangle, aligned to its right edge.</summary>
    public void Open(Control owner, Rectangle under)
    {
        // The left edge is the rectangle's right edge minus the drop-down's width (right 400,
        // width 290 gives 110), clamped at 0 so it never starts left of the owner.
        Show(owner, new Point(Math.Max(0, under.Right - GetPreferredSize(Size.Empty).Width), under.Bottom));
        _hours.Select();
        // Selecting all of the hours text lets typing replace it at once.
        _hours.Select(0, _hours.Text.Length);
    }
}
