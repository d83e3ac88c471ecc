/*
 * Drives the invoice windows in-process against a fresh LocalStore in a temporary folder, filled
 * with demo data plus a known set of hours and one fixed item in the period before today's. Modal
 * windows are worked by Drive, which runs a list of steps on a WinForms timer while the clicked
 * button's modal loop runs. Pump spins the message loop until a condition holds or 30 s pass.
 * Results are checked on the list's rows, in the store, in the PDF's inflated drawing operators
 * and in the files an aiosmtpd process delivers. Dialogs.Headless stays true except inside
 * Confirmed, so messages are recorded in Dialogs.Suppressed for the tests to read.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Work.App;
using Work.Mail;
using Work.Model;
using Work.Pdf;
using Work.Storage;
using Work.Time;

namespace Work.Tests;

/// <summary>Invoices (jobs 12, 13 and 15) through their windows, on the demo data in a temporary LocalStore: a
/// new invoice for the last ended period, its preview and PDF, its summary, its e-mail through a real SMTP
/// server (aiosmtpd), paid, voided and deleted, and the designer's templates.</summary>
public sealed class InvoiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, named with a fresh GUID, so its database and mail
    /// files never mix with another test's; Dispose deletes the folder with all its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "work-invoices-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly LocalStore _store;
    private readonly Contract _bayside;
    private readonly Period _period;
    /// <summary>
    /// Set only by Smtp, so Dispose kills a server only in tests that started one.
    /// </summary>
    private Process? _smtp;

    public InvoiceTests()
    {
        // Set before any window is made, so the windows' messages land in Dialogs.Suppressed,
        // where the tests read them.
        Dialogs.Headless = true;
        _store = new LocalStore(Path.Combine(_dir, "work.db"));
        // Each async store call goes through Wait, which keeps the message loop running until the
        // task ends and then rethrows any failure.
        Wait(DemoData.FillAsync(_store));
        Wait(DemoData.HistoryAsync(_store));
        // The demo's next invoice is INV-0041. Bayside bills twice a month: eight hours and two scanners in the
        // period before this one.
        _bayside = Wait(_store.ContractsAsync()).Single(c => c.Name == "Bayside Outfitters Ltd.");
        // The period before the one containing Clock.Today, worked out from the contract's
        // schedule and anchor date; every entry and item below is placed in it, so a new invoice
        // for it has known lines.
        _period = Periods.Previous(_bayside.Schedule, Periods.Of(_bayside, Clock.Today), TimeSplit.ParseDate(_bayside.AnchorDate));
        var projects = Wait(_store.ProjectsAsync());
        // Hours 9.0 to 12.0 on the first day and 12.5 to 17.5 on the second give 3 + 5 = 8 hours,
        // the eight the first test bills.
        foreach (var (project, day, from, to) in new[] { ("Maintenance", 0, 9.0, 12.0), ("Cloudflare Integration", 1, 12.5, 17.5) })
        {
            // Midnight of the period's first day plus the day offset; adding the fractional hours
            // gives 09:00 to 12:00 and 12:30 to 17:30.
            var start = _period.Start.AddDays(day).ToDateTime(TimeOnly.MinValue);
            Wait(_store.AddEntryAsync(new EntryInput(projects.Single(p => p.Name == project).Id, start.AddHours(from), start.AddHours(to), project + " work")));
        }
        // Dated on the period's last day so it is billed with the period; 2 × 18900 cents is
        // 37800, the "Barcode scanner, 2 x $189.00" line.
        Wait(_store.SaveItemAsync(new Item { ContractId = _bayside.Id, WorkDate = TimeSplit.Iso(_period.End), Kind = "fixed", Name = "Barcode scanner", RateCents = 18900, Quantity = 2 }));
    }

    public void Dispose()
    {
        // The property pattern skips a null _smtp and a process that has already ended.
        if (_smtp is { HasExited: false }) _smtp.Kill();
        // The store is disposed before its folder is deleted, because the database file lies in
        // that folder.
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    private static void Pump(Func<bool> done)
    {
        // Each turn checks done first, then sleeps 5 ms and runs pending window messages; the
        // assertion fails the test once 30 s pass without done turning true.
        for (var end = DateTime.UtcNow.AddSeconds(30); !done(); Thread.Sleep(5), Application.DoEvents())
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    private static T Wait<T>(Task<T> task)
    {
        Pump(() => task.IsCompleted);
        // The task has completed, so GetResult returns at once, rethrowing the task's own
        // exception if it failed.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// ContinueWith(t =&gt; t) gives a Task&lt;Task&gt; that completes even when the task faults or
    /// is cancelled, so Pump stops; GetResult on the returned inner task then rethrows that
    /// failure.
    /// </summary>
    private static void Wait(Task task) => Wait(task.ContinueWith(t => t)).GetAwaiter().GetResult();

    /// <summary>
    /// Depth-first, with each control listed before its own children, so First finds the earliest
    /// match in Controls order.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Matches the text exactly, ampersands included; First throws when no button has it.
    /// </summary>
    private static Button Button(Control form, string text) => All(form).OfType<Button>().First(b => b.Text == text);

    /// <summary>Clicks after the timer's tick has returned, so a window it opens runs its own loop.</summary>
    private static bool Press(Control form, string text)
    {
        var button = Button(form, text);
        form.BeginInvoke(new Action(button.PerformClick));
        // Always true, so a step can end with && Press(...) and count as done once it has clicked.
        return true;
    }

    /// <summary>
    /// The most recently opened form of that type, or null; steps use null to see that a window has
    /// closed.
    /// </summary>
    private static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault();

    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Clicks a button that opens windows modally, and goes through <paramref name="steps"/> on a timer,
    /// each until it says it is done. A window left open when a step fails or time runs out is closed.</summary>
    private static void Drive(Action click, params Func<bool>[] steps)
    {
        // Index of the step being tried; it moves on only when that step returns true, so each
        // step is polled every tick until its window is ready.
        int at = 0;
        // Only the first exception is kept, through ??=.
        Exception? failed = null;
        var end = DateTime.UtcNow.AddSeconds(30);
        // A WinForms timer ticks on this thread from whichever message loop is running, including
        // the modal loop click() enters, so the steps can reach windows opened while click() has
        // not returned.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            try { if (at < steps.Length && steps[at]()) at++; }
            catch (Exception e) { failed ??= e; }
            // On failure or timeout the topmost modal form is closed on each tick, ending its
            // modal loop so click() returns and the error can be reported.
            if ((failed is not null || DateTime.UtcNow > end) && Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal) is { } open) open.Close();
        };
        timer.Start();
        // Blocks for as long as the modal windows it opens stay open; the timer's steps are what
        // close them.
        click();
        // Still needed after click() returns, for the last steps, which only succeed once the
        // modal loop has ended, such as checking that the dialog is gone.
        Pump(() => at == steps.Length || failed is not null || DateTime.UtcNow > end);
        // Rethrows on this thread with the step's original stack trace.
        if (failed is not null) ExceptionDispatchInfo.Capture(failed).Throw();
        // Reached when time ran out; the message gives the index of the step that never returned
        // true.
        Assert.True(at == steps.Length, "stopped at step " + at);
    }

    /// <summary>The window's question answered Yes, in a real message box.</summary>
    private static void Confirmed(Control window, string button)
    {
        // With Headless off, the window shows a real message box, which the step below finds and
        // answers; finally turns Headless back on for the rest of the test.
        Dialogs.Headless = false;
        try
        {
            // The box is found by a form type name containing MessageBox, and its Yes button by
            // text with ampersands removed, since a button text can carry a mnemonic marker.
            Drive(() => Button(window, button).PerformClick(), () =>
                Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name.Contains("MessageBox")) is { } box
                && Press(box, All(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").Text));
        }
        finally { Dialogs.Headless = true; }
    }

    private InvoicesWindow Invoices(AppSettings settings)
    {
        // Opened on the test's period with the contract selected; settings are read through a
        // delegate, so the window sees the test's own settings object.
        var window = new InvoicesWindow(_store, () => settings, _period, _bayside.Id, () => null!);
        window.Show();
        // Waits for the first load, so rows and buttons are in place before a test uses them; the
        // demo history keeps the list from being empty.
        Pump(() => Rows(window).Count > 0);
        return window;
    }

    private static List<ListViewItem> Rows(InvoicesWindow window) => All(window).OfType<ListView>().Single().Items.Cast<ListViewItem>().ToList();

    /// <summary>
    /// Column 6 of a row is the status, such as draft, sent, paid or void; Single fails unless the
    /// number is listed exactly once.
    /// </summary>
    private static string Status(InvoicesWindow window, string number) => Rows(window).Single(r => r.Text == number).SubItems[6].Text;

    /// <summary>
    /// Reads the invoice back from the store rather than from the window, so assertions check what
    /// was saved.
    /// </summary>
    private Invoice Stored(string number) => Wait(_store.InvoicesAsync()).Single(i => i.Number == number);

    /// <summary>New invoice: the period shown is offered, its lines listed, the invoice previewed and made.</summary>
    private static string Make(InvoicesWindow window, Action<NewInvoiceDialog>? check = null)
    {
        // Steps: wait until the dialog can make the invoice and open its preview; close the
        // preview once it has a page; run the caller's checks and make the invoice; wait until the
        // dialog has closed.
        Drive(() => Button(window, "New invoice...").PerformClick(),
            () => Open<NewInvoiceDialog>() is { } d && Button(d, "Make it").Enabled && Press(d, "Preview"),
            () => Open<InvoicePreviewWindow>() is { } p && All(p).OfType<PagePreview>().Single().PageCount > 0 && Press(p, "Close"),
            () => Open<InvoicePreviewWindow>() is null && Open<NewInvoiceDialog>() is { } d && Run(check, d) && Press(d, "Make it"),
            () => Open<NewInvoiceDialog>() is null);
        // The window selects the invoice it has just made; its number is taken once that row shows
        // as a draft.
        Pump(() => Rows(window).Any(r => r.Selected && r.SubItems[6].Text == "draft"));
        return Rows(window).Single(r => r.Selected).Text;
    }

    private static bool Run<T>(Action<T>? check, T value)
    {
        // Returns true so an optional check can sit in a step's && chain; a failing assertion
        // throws, and Drive reports it.
        check?.Invoke(value);
        return true;
    }

    /// <summary>The invoice's PDF as Open PDF writes it, under the temporary folder.</summary>
    private static byte[] OpenedPdf(InvoicesWindow window, string number)
    {
        // The doubled period comes from the contract name ending in one before .pdf; the file is
        // deleted first so the bytes read below come from this click.
        string file = Path.Combine(Path.GetTempPath(), "Welradex Work", number + " Bayside Outfitters Ltd..pdf");
        File.Delete(file);
        Button(window, "Open PDF").PerformClick();
        return File.ReadAllBytes(file);
    }

    /// <summary>The pages' drawing operators, inflated.</summary>
    private static string Drawn(byte[] pdf)
    {
        // ISO-8859-1 maps each byte to one char, so regex match indexes over the string are byte
        // offsets into pdf.
        var latin1 = Encoding.GetEncoding(28591);
        return string.Concat(Regex.Matches(latin1.GetString(pdf), @"<< /Length (\d+) /Filter /FlateDecode >>\nstream\n").Cast<Match>().Select(m =>
        {
            // Each stream's data begins with a 2-byte zlib header that DeflateStream does not
            // read, so the raw deflate data starts 2 bytes after the match (which ends at
            // "stream\n") and is 2 bytes shorter than /Length.
            using var inflate = new DeflateStream(new MemoryStream(pdf, m.Index + m.Length + 2, int.Parse(m.Groups[1].Value) - 2), CompressionMode.Decompress);
            return new StreamReader(inflate, latin1).ReadToEnd();
        }));
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port; the listener is stopped at once so a
        // server can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>aiosmtpd on 127.0.0.1, keeping what it receives as a maildir.</summary>
    private (int Port, string Mail) Smtp()
    {
        string mail = Path.Combine(_dir, "mail");
        // The maildir needs tmp, new and cur before the Mailbox handler can deliver into it;
        // delivered messages land in new.
        foreach (var sub in new[] { "tmp", "new", "cur" }) Directory.CreateDirectory(Path.Combine(mail, sub));
        int port = FreePort();
        // Uses /usr/bin/python3 when it exists and otherwise looks python3 up on the PATH;
        // UseShellExecute false starts it directly.
        _smtp = Process.Start(new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3",
            $"-m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox \"{mail}\"") { UseShellExecute = false });
        // Waits until a TCP connection to the port succeeds, that is until the server listens; a
        // refused connection throws SocketException and the loop tries again.
        Pump(() =>
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        });
        return (port, mail);
    }

    [Fact]
    public void AnInvoiceIsMadePreviewedSummarisedMailedWithItsTimeSheetAndPaid()
    {
        var (port, mail) = Smtp();
        // From address and name make the subject asserted below, the Bcc becomes an extra envelope
        // recipient, and with no user name the protected password goes unused.
        var settings = new AppSettings
        {
            Smtp = new SmtpSettings { Host = "127.0.0.1", Port = port, Security = "none", FromAddress = "billing@northwind.example", FromName = "Northwind Consulting", Bcc = "books@northwind.example" },
            SmtpPassword = Secrets.Protect("unused without a user name"),
        };
        using var window = Invoices(settings);

        // The period's eight hours at 45.00 and two scanners at 189.00, with GST 5 %.
        string number = Make(window, d =>
        {
            // The dialog's second combo box shows the period offered, which must be the test's
            // period.
            Assert.Equal(_period.ToString(), All(d).OfType<ComboBox>().ElementAt(1).Text);
            // Lines come in this order: the two projects, the item, then tax. 8 h at 45.00 is
            // 36000 cents and 2 × 18900 is 37800, a subtotal of 73800; 5 % GST adds 3690, a total
            // of 77490, shown as $774.90.
            Assert.Equal(["Cloudflare Integration", "Maintenance", "Barcode scanner, 2 x $189.00", "GST 5%"],
                All(d).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.StartsWith("Total $774.90, due ", All(d).OfType<Label>().Single(l => l.Text.StartsWith("Total")).Text);
        });
        Assert.Equal("INV-0041", number);
        Assert.Equal((73800, 77490), (Stored(number).SubtotalCents, Stored(number).TotalCents));
        // Making the invoice marks the period's entries as invoiced, so none is left uninvoiced.
        Assert.Empty(Wait(_store.EntriesAsync(_period.Start, _period.End, _bayside.Id, uninvoicedOnly: true)));

        // Previewed, and saved as a PDF where the file dialog says.
        string saved = Path.Combine(_dir, "saved.pdf");
        // Save PDF... opens the Save As dialog; its file name box, found by the suggested name,
        // gets the full target path before Save. Each assignment joins the && chain through !=
        // null, which a string always passes.
        Drive(() => Button(window, "Preview").PerformClick(),
            () => Open<InvoicePreviewWindow>() is { } p && All(p).OfType<PagePreview>().Single().PageCount == 1 && Press(p, "Save PDF..."),
            () => Application.OpenForms.Cast<Form>().LastOrDefault(d => d.Text == "Save As") is { } f && (All(f).OfType<ComboBox>().Single(c => c.Text == "INV-0041 Bayside Outfitters Ltd..pdf").Text = saved) != null && Press(f, "Save"),
            () => File.Exists(saved) && Press(Open<InvoicePreviewWindow>()!, "Close"));
        byte[] pdf = File.ReadAllBytes(saved);
        // Every PDF file starts with the %PDF signature.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // Text is drawn by Tj on a parenthesised string, so the number shows up in the inflated
        // content.
        Assert.Contains("(INV-0041) Tj", Drawn(pdf));

        // The summary is kept with the draft and printed on it.
        Drive(() => Button(window, "Summary...").PerformClick(),
            () => Open<InvoiceSummaryDialog>() is { } s && (All(s).OfType<TextBox>().Single().Text = "The checkout is stable again.") != null && Press(s, "Save"),
            () => Open<InvoiceSummaryDialog>() is null);
        // The summary is kept in the invoice's Data under the key summary.
        Assert.Equal("The checkout is stable again.", (string?)Stored(number).Data!["summary"]);
        // OpenedPdf writes the PDF again from the stored invoice, so this Tj shows the summary is
        // printed.
        Assert.Contains("(The checkout is stable again.) Tj", Drawn(OpenedPdf(window, number)));

        // E-mailed to the contract's address and one more, with the time sheet; the draft becomes sent.
        Drive(() => Button(window, "E-mail...").PerformClick(), () =>
        {
            var dialog = Open<InvoiceMailDialog>();
            if (dialog is null) return false;
            Assert.Equal("Invoice INV-0041 from Northwind Consulting", dialog.Subject.Text);
            // A second recipient is appended after a semicolon; checking Picture adds the time
            // sheet, the second attachment asserted below.
            dialog.To.Text += "; pat@bayside.example";
            dialog.Picture.Checked = true;
            return Press(dialog, "Send");
        }, () => Open<InvoiceMailDialog>() is null);
        // Sending is asynchronous; the row turning sent is what the test waits for before reading
        // the mail folder.
        Pump(() => Status(window, number) == "sent");
        // Single: exactly one message must have reached the maildir's new folder.
        string message = File.ReadAllText(Directory.GetFiles(Path.Combine(mail, "new")).Single());
        // Reads a header by name; Multiline makes ^ and $ match at each line's start and end.
        string Header(string name) => Regex.Match(message, "^" + name + ": (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        Assert.Equal("Invoice INV-0041 from Northwind Consulting", Header("Subject"));
        Assert.Equal("<accounts@bayside.example>, <pat@bayside.example>", Header("To"));
        // aiosmtpd's handler adds X-RcptTo from the SMTP envelope, so it lists the Bcc address
        // that the To header must not show.
        Assert.Equal("accounts@bayside.example, pat@bayside.example, books@northwind.example", Header("X-RcptTo"));
        // Each attachment's type and file name from its Content-Type line: the invoice first, then
        // the time sheet.
        Assert.Equal(["application/pdf INV-0041 Bayside Outfitters Ltd..pdf", "application/pdf INV-0041 Bayside Outfitters Ltd. time.pdf"],
            Regex.Matches(message, "^Content-Type: (\\S+); name=\"([^\"]+)\"", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value));

        // A sent invoice can be marked paid; its PDF then carries drawn text starting with PAID.
        Button(window, "Mark paid").PerformClick();
        Pump(() => Status(window, number) == "paid");
        Assert.NotNull(Stored(number).PaidAt);
        Assert.Contains("(PAID ", Drawn(OpenedPdf(window, number)));
    }

    [Fact]
    public void AVoidInvoiceStaysVoidOnlyADraftOrAVoidOneIsDeletedAndNoNumberComesTwice()
    {
        // Default settings, with no mail server; this test sends nothing.
        using var window = Invoices(new AppSettings());
        string first = Make(window);
        // A sent invoice can be voided but not deleted, so Delete is disabled.
        Button(window, "Mark sent").PerformClick();
        Pump(() => Status(window, first) == "sent");
        Assert.False(Button(window, "Delete").Enabled);

        // Asked first: No leaves it; Yes voids it, for good, and frees its time for a new invoice.
        Button(window, "Void...").PerformClick();
        // With Headless on, the question is only recorded in Dialogs.Suppressed and not answered
        // Yes, so the invoice stays sent.
        Assert.StartsWith("Void INV-0041? ", Dialogs.Suppressed.Last());
        Assert.Equal("sent", Status(window, first));
        // Confirmed answers Yes in a real message box, and this time the invoice is voided.
        Confirmed(window, "Void...");
        Pump(() => Status(window, first) == "void");
        // Once void, only Delete stays enabled: the invoice cannot be sent, paid or voided again.
        Assert.Equal([false, false, false, true], new[] { "Mark sent", "Mark paid", "Void...", "Delete" }.Select(b => Button(window, b).Enabled));
        Assert.Contains("(VOID) Tj", Drawn(OpenedPdf(window, first)));

        // Made from the hours the void released; as a draft it may be deleted.
        string second = Make(window);
        Confirmed(window, "Delete");
        Pump(() => Rows(window).All(r => r.Text != second));
        // The third invoice gets INV-0043, not the deleted INV-0042: numbers move on even past a
        // deleted draft.
        string third = Make(window);
        Assert.Equal(["INV-0041", "INV-0042", "INV-0043"], new[] { first, second, third });
        // Reloads with the void invoice selected, so Delete acts on it.
        Wait(window.ReloadAsync(i => i.Number == first));
        Confirmed(window, "Delete");
        Pump(() => Rows(window).All(r => r.Text != first));
        // The list starts with the newest remaining invoice, then INV-0040 from the demo history;
        // INV-0041 and INV-0042 are gone.
        Assert.Equal(["INV-0043", "INV-0040"], Rows(window).Take(2).Select(r => r.Text));
    }

    [Fact]
    public void MailThatCannotGoKeepsTheDialogAndTheDraft()
    {
        // Default settings have no SMTP host, so E-mail... only says a server must be set up
        // first.
        using (var unset = Invoices(new AppSettings()))
        {
            Make(unset);
            Button(unset, "E-mail...").PerformClick();
            Assert.Equal("Set up the mail server invoices are sent with first: Edit, Preferences, E-mail.", Dialogs.Suppressed.Last());
            unset.Close();
        }

        // FreePort gives a port nothing listens on, so no send can reach a server.
        using var window = Invoices(new AppSettings { Smtp = new SmtpSettings { Host = "127.0.0.1", Port = FreePort(), Security = "none", FromAddress = "me@example.com" } });
        // The draft made above is in the same store, so this window lists it too.
        Pump(() => Rows(window).Any(r => r.Text == "INV-0041"));
        Wait(window.ReloadAsync(i => i.Number == "INV-0041"));
        // Steps: a To of "nobody" is refused with a prompt for the address; a real address then
        // fails because no server answers; the dialog stays open and is cancelled; last, it must
        // be gone.
        Drive(() => Button(window, "E-mail...").PerformClick(),
            () => Open<InvoiceMailDialog>() is { } d && (d.To.Text = "nobody") != null && Press(d, "Send"),
            () => Dialogs.Suppressed.Last() == "Write the address the invoice goes to." && (Open<InvoiceMailDialog>()!.To.Text = "ap@example.com") != null
                && Press(Open<InvoiceMailDialog>()!, "Send"),
            () => Dialogs.Suppressed.Last().Contains("could not be reached") && Open<InvoiceMailDialog>() is { } d && Press(d, "Cancel"),
            () => Open<InvoiceMailDialog>() is null);
        // A failed send leaves the invoice a draft in the store.
        Assert.Equal("draft", Stored("INV-0041").Status);
    }

    [Fact]
    public void ATemplateMadeInTheDesignerIsChosenForAContractAndDrawsItsInvoices()
    {
        // The designer is disposed when the using block ends, after Save has stored the template.
        using (var designer = new InvoiceDesignerWindow(_store))
        {
            designer.Show();
            // Waits until Save is enabled before editing anything.
            Pump(() => Button(designer, "Save").Enabled);
            Button(designer, "Add").PerformClick();
            // The name, accent and labels fields are private and are reached through Field by
            // name.
            Field<TextBox>(designer, "_name").Text = "Red";
            // A colour name is not one the template reads: the swatch shows the standard accent it prints.
            var accent = Field<TextBox>(designer, "_accent");
            accent.Text = "red";
            // The swatch is the button 6 px right of the accent box and 2 px above it.
            // FromArgb(15, 118, 110) is the standard accent; over 255 it gives the fill 0.059
            // 0.463 0.431 that the last assertion must not find.
            Assert.Equal(System.Drawing.Color.FromArgb(15, 118, 110), All(designer).OfType<Button>().Single(b => b.Left == accent.Right + 6 && b.Top == accent.Top - 2).BackColor);
            // #B4232A is 180, 35, 42, which over 255 gives the fill 0.706 0.137 0.165 checked in
            // the PDF.
            accent.Text = "#B4232A";
            // Row 0 of the labels grid is the title label, as the stored Labels["title"] below
            // confirms; column 1 holds its text.
            Field<DataGridView>(designer, "_labels").Rows[0].Cells[1].Value = "FACTURE";
            Drive(() => Button(designer, "Preview").PerformClick(),
                () => Open<InvoicePreviewWindow>() is { } p && All(p).OfType<PagePreview>().Single().PageCount == 1 && Press(p, "Close"));
            Button(designer, "Save").PerformClick();
            // Save closes the designer with DialogResult OK once the template is stored.
            Pump(() => designer.DialogResult == DialogResult.OK);
        }
        // Single: Red must be the only template the settings hold.
        var red = Wait(_store.SettingsAsync()).InvoiceTemplates.Single();
        Assert.Equal(("Red", "#B4232A", "FACTURE"), (red.Name, red.Accent, red.Labels["title"]));

        // The contract's choice lists it.
        using (var contracts = new ContractsWindow(_store))
        {
            contracts.Show();
            Pump(() => All(contracts).OfType<ListView>().Single().Items.Count > 0);
            // Reloads with the contract selected, so Change... edits it.
            Wait(contracts.ReloadAsync(c => c.Id == _bayside.Id));
            Drive(() => Button(contracts, "Change...").PerformClick(), () =>
            {
                if (Open<ContractDialog>() is not { } dialog) return false;
                // The template box is the combo that lists Red, with Standard before it.
                var look = All(dialog).OfType<ComboBox>().Single(c => c.Items.Contains("Red"));
                Assert.Equal(["Standard", "Red"], look.Items.Cast<string>());
                look.SelectedItem = "Red";
                return Press(dialog, "Save");
            }, () => Open<ContractDialog>() is null);
        }
        // The contract now holds the template's Id.
        Assert.Equal(red.Id, Wait(_store.ContractsAsync()).Single(c => c.Id == _bayside.Id).InvoiceTemplate);

        using var window = Invoices(new AppSettings());
        // A new invoice for the contract, written as a PDF and inflated.
        string drawn = Drawn(OpenedPdf(window, Make(window)));
        // rg sets the fill colour, here the red accent, before font F2 is chosen.
        Assert.Contains("0.706 0.137 0.165 rg /F2", drawn);
        Assert.Contains("(FACTURE) Tj", drawn);
        Assert.DoesNotContain("0.059 0.463 0.431 rg", drawn);
    }
}
