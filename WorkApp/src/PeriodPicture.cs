/*
 * Builds a printable picture of a period's work. RenderAsync loads entries, items, projects,
 * holidays, users, contracts and settings from the store, then picks an item list for contracts
 * invoiced as "simple" or "items" and a day-by-day view otherwise. Both public Compose overloads
 * turn their view into a body bitmap with row breaks and pass these to the private Compose. That
 * method adds a heading with the contract name, period and totals, and returns break offsets that
 * start at 0 and end at the picture height. Png and Pdf encode the picture, with Pdf cutting pages
 * only at those breaks, and SaveAs lets the user choose the format.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Work.Billing;
using Work.Model;
using Work.Pdf;
using Work.Storage;
using Work.Time;

namespace Work.App;

/// <summary>
/// Draws a time sheet as a picture.
/// The worker sees and prints either the hour-by-hour view or the item list,
/// depending on what the contract bills by.
/// </summary>
internal static class PeriodPicture
{
    public static async Task<(Bitmap Picture, IReadOnlyList<int> Breaks)> RenderAsync(
        IWorkStore store, Contract? contract, Period period, int width, bool showAvailable = true)
    {
        // On an ApiStore without the right to read all entries, only the current user's entries
        // and items are fetched; null asks for every user.
        var user = store is ApiStore && !store.Can("entries.read.all") ? store.CurrentUser.Id : (long?)null;
        var entries = await store.EntriesAsync(period.Start, period.End, contract?.Id, user);
        var items = await store.ItemsAsync(period.Start, period.End, contract?.Id, user);
        var projects = await store.ProjectsAsync();
        var holidays = await store.HolidaysAsync(null);
        // Without users.manage only the current user's name is known, so other user ids get no
        // name from this map.
        var users = (store.Can("users.manage") ? await store.UsersAsync() : new[] { store.CurrentUser })
            .ToDictionary(u => u.Id, u => u.Name);
        var contracts = contract is null ? await store.ContractsAsync() : new[]
        {
            contract,
        };
        var defaults = await store.SettingsAsync();

        // An "items" contract lists fixed-price items and a "simple" one lists the rest; a null
        // contract or any other method falls through to the day view.
        if (contract?.InvoiceMethod is "simple" or "items")
        {
            var fixedPrice = contract.InvoiceMethod == "items";
            var shown = items.Where(i => i.IsFixed == fixedPrice).ToList();
            // Names are passed only when the shown items come from more than one user of an
            // ApiStore; otherwise null goes on.
            var multiPerson = store is ApiStore && shown.Select(i => i.UserId).Distinct().Count() > 1;
            return Compose(shown, fixedPrice, contract, period, entries, items, projects,
                contracts, holidays, defaults.DefaultCurrency, multiPerson ? users : null, width, showAvailable);
        }

        // The day view is disposed when RenderAsync returns; its user display is on only when the
        // entries span more than one user of an ApiStore.
        using var days = new DayView { Size = new Size(width, Ui.Px(600)), ShowUsers = store is ApiStore && entries.Select(e => e.UserId).Distinct().Count() > 1 };
        days.Show(period, entries, projects, new WorkCalendar(holidays), contract, new Dictionary<long, string>(), users);
        return Compose(days, contract, period, entries, projects, contracts, holidays, defaults.DefaultCurrency, items, showAvailable);
    }

    /// <summary>
    /// Finishes a day-by-day picture the day view has already drawn: the name
    /// of the contract, the period and the logged totals go on top.
    /// </summary>
    public static (Bitmap Picture, IReadOnlyList<int> Breaks) Compose(
        DayView days, Contract? contract, Period period, IReadOnlyList<Entry> entries,
        IReadOnlyList<Project> projects, IReadOnlyList<Contract> contracts,
        IReadOnlyList<Holiday> holidays, string currency, IReadOnlyList<Item>? items = null, bool showAvailable = true)
    {
        // The first day top is dropped because the private Compose always starts the break list
        // with 0 itself.
        using var body = days.RenderAll();
        return Compose(body, days.DayTops.Skip(1), contract, period, entries,
            items ?? Array.Empty<Item>(), projects, contracts, holidays, currency, showAvailable);
    }

    /// <summary>
    /// Finishes a picture of the item list, with the same heading on top.
    /// </summary>
    public static (Bitmap Picture, IReadOnlyList<int> Breaks) Compose(IReadOnlyList<Item> shown, bool fixedPrice,
        Contract? contract, Period period, IReadOnlyList<Entry> entries, IReadOnlyList<Item> items,
        IReadOnlyList<Project> projects, IReadOnlyList<Contract> contracts, IReadOnlyList<Holiday> holidays,
        string currency, IReadOnlyDictionary<long, string>? users, int width, bool showAvailable = true)
    {
        // A null contract tells the list view it covers all contracts, and the currency falls back
        // to the settings default.
        var (body, breaks) = SimpleView.Render(shown,
            contracts.ToDictionary(c => c.Id), contract?.Currency ?? currency, width, users, contract is null, fixedPrice);
        // The body is disposed after being copied under the heading into a new bitmap.
        using (body)
            return Compose(body, breaks, contract, period, entries, items,
                projects, contracts, holidays, currency, showAvailable);
    }

    private static (Bitmap Picture, IReadOnlyList<int> Breaks) Compose(
        Bitmap body, IEnumerable<int> bodyBreaks, Contract? contract, Period period,
        IReadOnlyList<Entry> entries, IReadOnlyList<Item> items, IReadOnlyList<Project> projects,
        IReadOnlyList<Contract> contracts, IReadOnlyList<Holiday> holidays, string currency, bool showAvailable)
    {
        var summary = PeriodSummary.Of(period, entries, projects, contracts,
            new WorkCalendar(holidays), contract, currency, items);
        var money = contract?.Currency ?? currency;
        // Height reserved above the body; the shaded bar stops Ui.Px(8) short of it, leaving a
        // plain strip before the body begins.
        var heading = Ui.Px(64);

        var picture = new Bitmap(body.Width, body.Height + heading);
        using (var g = Graphics.FromImage(picture))
        {
            g.Clear(Ui.Window);
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            using (var bar = new SolidBrush(Ui.Surface))
                g.FillRectangle(bar, 0, 0, picture.Width, heading - Ui.Px(8));

            using var title = new Font("Segoe UI", 14, FontStyle.Bold);
            using var sub = new Font("Segoe UI", 10);
            TextRenderer.DrawText(g, contract?.Name ?? "All contracts", title,
                new Point(Ui.Px(16), Ui.Px(8)), Ui.Text, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, period.ToString(), sub, new Point(Ui.Px(16), Ui.Px(34)), Ui.Muted,
                TextFormatFlags.NoPadding);

            // The totals go right-aligned on the title row, with money in the contract's currency
            // when it has one.
            var line = "Logged " + TimeSplit.Duration(summary.LoggedMinutes) + " h   "
                       + Money.Format(summary.LoggedCents, money);
            TextRenderer.DrawText(g, line, title,
                new Rectangle(0, Ui.Px(8), picture.Width - Ui.Px(16), Ui.Px(28)), Ui.Text,
                TextFormatFlags.Right | TextFormatFlags.NoPadding);
            if (showAvailable)
            {
                var available = "Available " + TimeSplit.Duration(summary.AvailableMinutes) + " h";
                TextRenderer.DrawText(g, available, sub,
                    new Rectangle(0, Ui.Px(36), picture.Width - Ui.Px(16), Ui.Px(20)), Ui.Muted,
                    TextFormatFlags.Right | TextFormatFlags.NoPadding);
            }

            g.DrawImageUnscaled(body, 0, heading);
        }

        // Breaks are shifted down by the heading and framed by 0 and the picture height. With a
        // heading of 64, body breaks 0, 300 and 620, and a body 900 high, the result is 0, 364,
        // 684, 964. Body breaks of 0 or less are dropped so 0 appears only once.
        return (picture, new[] { 0 }.Concat(bodyBreaks.Where(t => t > 0).Select(t => t + heading))
            .Concat(new[] { picture.Height }).ToArray());
    }

    public static byte[] Png(Bitmap picture)
    {
        using var stream = new MemoryStream();
        picture.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// The picture split across Letter pages along its row boundaries, so no day
    /// is cut in half while it is printed.
    /// </summary>
    public static byte[] Pdf(Bitmap picture, IReadOnlyList<int> breaks)
    {
        var doc = new PdfDocument(PdfDocument.LetterWidth, PdfDocument.LetterHeight, PdfFont.Helvetica);
        const int margin = 30;
        // Scale maps picture pixels to points across the width between 30-point margins; room is
        // how many picture rows fit in the usable height at that scale.
        var scale = (doc.Width - 2 * margin) / picture.Width;
        var room = (int)((doc.Height - 2 * margin) / scale);

        var top = 0;
        while (top < picture.Height)
        {
            // Takes the furthest break that still fits on this page; when none does, the slice is
            // cut after room rows or at the picture end. With room 700, top 0 and breaks 0, 364,
            // 684, 964, the page ends at 684 and the next one starts there.
            var end = breaks.Where(b => b > top && b - top <= room).DefaultIfEmpty(Math.Min(picture.Height, top + room)).Max();
            using var slice = picture.Clone(new Rectangle(0, top, picture.Width, end - top), picture.PixelFormat);
            doc.NewPage();
            // Each slice is placed at the top-left margin with the same scale, so every page shows
            // the picture at one width.
            doc.Image(InvoiceDesignerWindow.Jpeg(slice, 92), margin, margin,
                picture.Width * scale, (end - top) * scale);
            top = end;
        }
        return doc.ToBytes();
    }

    public static void SaveAs(IWin32Window owner, Bitmap picture, IReadOnlyList<int> breaks, string name)
    {
        using var dialog = new SaveFileDialog
        {
            FileName = Ui.FileName(name),
            Filter = "PNG picture (*.png)|*.png|PDF (*.pdf)|*.pdf",
            DefaultExt = "png",
            AddExtension = true,
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return;
        try
        {
            // PDF is chosen by the second filter or by a name ending in .pdf, so typing a .pdf
            // name under the PNG filter still writes a PDF.
            var pdf = dialog.FilterIndex == 2 || dialog.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
            File.WriteAllBytes(dialog.FileName, pdf ? Pdf(picture, breaks) : Png(picture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only write and permission failures are reported here; other exceptions go on to the
            // caller.
            Dialogs.Error(owner, "The picture could not be written: " + ex.Message);
        }
    }
}
