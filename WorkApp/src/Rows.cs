namespace Work.App;

/// One layed-out page of a property form: labels in a column and controls to their
/// right, so the form's rule about composing fields in code does not have to be
/// written out again each time.
internal sealed class Rows
{
    private readonly Control parent;
    private readonly int labelWidth;
    private readonly int left;

    public Rows(Control parent, int label = 130, int left = 14)
    {
        this.parent = parent;
        this.labelWidth = label;
        this.left = left;
    }

    /// <summary>
    /// The next free row's top; each Add, Check, Note and Heading moves it down, so callers read it
    /// to place what follows.
    /// </summary>
    public int Y { get; set; } = 14;

    public int Left => left;

    /// Where every control, and every wide note, starts.
    public int Field => left + labelWidth + 6;

    public T Add<T>(string label, T control, int width = 250, int height = 0) where T : Control
    {
        parent.Controls.Add(Ui.NewLabel(label, left, Y, labelWidth));
        control.Location = new Point(Field, Y);
        // Check boxes keep their AutoSize width instead of being stretched.
        if (control is not CheckBox) control.Width = width;
        if (height > 0) control.Height = height;
        parent.Controls.Add(control);
        // A tall control takes its height plus 8 px, but never less than the standard 32 px row.
        Y += height > 0 ? Math.Max(32, height + 8) : 32;
        return control;
    }

    public CheckBox Check(string text, bool value)
    {
        CheckBox box = Ui.NewCheck(text, Field, Y, value);
        parent.Controls.Add(box);
        Y += 28;
        return box;
    }

    public void Note(string text, int height = 34, int margin = 0)
    {
        // The default fills the column from the left margin to the right one; a number
        // means that many pixels, for an explanation that reads as a caption against
        // the title rather than across the whole form.
        parent.Controls.Add(Ui.NewNote(text, left, Y, margin > 0 ? margin : parent.ClientSize.Width - 2 * left, height));
        Y += height + 6;
    }

    public Label Heading(string text)
    {
        // Sized in points from the base family, so the heading scales like other fonts rather than
        // through Px.
        Label label = new() { Text = text, Location = new Point(left, Y + 4), AutoSize = true, Font = new Font(Ui.BaseFont.FontFamily, 11, FontStyle.Bold) };
        parent.Controls.Add(label);
        Y += 32;
        return label;
    }
}
