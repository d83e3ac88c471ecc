using Work.Model;
using Work.Time;

namespace Work.Billing;

/// <summary>One worked interval on a <see cref="ProjectLine"/>.</summary>
public sealed record EntryLine
{
    /// <summary>
    /// The work date as stored on the entry, which is also the text entries are sorted by.
    /// </summary>
    public required string Date { get; init; }
    public int StartMinute { get; init; }
    public int EndMinute { get; init; }
    public required string Description { get; init; }
    public long Minutes { get; init; }
}

/// <summary>
/// One tax on an invoice, as the rendered document shows it: %, amount, and the amount it was computed
/// on.
/// </summary>
public sealed record TaxLine(string Name, decimal Percent, long AmountCents, long? TaxableCents = null);

/// <summary>
/// An invoice that is ready to save: the stored row, the data behind its document, and the entries and
/// units the invoice would claim.
/// </summary>
public sealed record InvoiceDraft(
    Invoice Invoice, InvoiceData Data,
    IReadOnlyList<long> EntryIds, IReadOnlyList<long> ItemIds)
{
    /// <summary>True when the period holds anything worth billing.</summary>
    public bool Bills => EntryIds.Count + ItemIds.Count > 0;
}

/// <summary>
/// Draws invoices from a period's unbilled units.
/// </summary>
public static class InvoiceBuilder
{
    /// <summary>
    /// Draws an invoice for one contract and period.
    /// </summary>
    /// <remarks>
    /// Takes what is already loaded rather than a connection, so it stays pure and the same code serves
    /// the live preview and a stored invoice.
    /// <para>
    /// Only entries in a project of this contract, and units on it, count, and only ones not already on
    /// an invoice: billing is exact, so a unit belongs to one invoice.
    /// </para>
    /// </remarks>
    public static InvoiceDraft Build(Contract contract, IEnumerable<Project> projects,
        IEnumerable<Entry> entries, BusinessSettings business, Period period, DateOnly issueDate,
        IEnumerable<Item>? items = null)
    {
        // Projects of other contracts are dropped here, so an entry from another contract's
        // project never finds a key and is never billed.
        var byId = projects.Where(p => p.ContractId == contract.Id).ToDictionary(p => p.Id);
        var picked = entries
            .Where(e => byId.ContainsKey(e.ProjectId) && period.Contains(e.Date) && e.InvoiceId is null)
            .OrderBy(e => e.WorkDate, StringComparer.Ordinal)
            .ThenBy(e => e.StartMinute)
            .ToList();

        // Entries were sorted before grouping, and each group keeps that order, so a project's
        // entries read by date, then by start minute. Projects are then ordered by name, ignoring
        // case.
        var lines = picked
            .GroupBy(e => e.ProjectId)
            .Select(group =>
            {
                var project = byId[group.Key];
                // A project rate overrides the contract rate; a project without one bills at the
                // contract's.
                var rate = project.RateCents ?? contract.RateCents;
                // Minutes are summed before pricing, so rounding happens once per project rather
                // than once per entry.
                var minutes = group.Sum(e => e.Minutes);
                return new ProjectLine
                {
                    Name = project.Name,
                    RateCents = rate,
                    Minutes = minutes,
                    AmountCents = Money.ForMinutes(minutes, rate),
                    Entries = group.Select(e => new EntryLine
                    {
                        Date = e.WorkDate,
                        StartMinute = e.StartMinute,
                        EndMinute = e.EndMinute,
                        Description = e.Title,
                        Minutes = e.Minutes,
                    }).ToList(),
                };
            })
            .OrderBy(line => line.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // One-off lines, same rules as entries: only this contract's, only in the period, only unbilled,
        // and only those that bill.
        var billable = (items ?? [])
            .Where(i => i.ContractId == contract.Id
                        && period.Contains(i.Date)
                        && i.InvoiceId is null
                        && i.Bills)
            .OrderBy(i => i.WorkDate, StringComparer.Ordinal)
            .ThenBy(i => i.Id)
            .ToList();

        // A fixed item bills by quantity with zero minutes; any other bills its minutes as a
        // quantity of one. The tax name is kept only when the item's percent is above zero.
        var itemLines = billable.Select(i => new ItemLine
        {
            Kind = i.Kind,
            Name = i.Name,
            Minutes = i.IsFixed ? 0 : i.Minutes,
            Quantity = i.IsFixed ? i.Quantity : 1,
            RateCents = i.RateCents,
            AmountCents = i.AmountCents,
            TaxName = i.TaxPercent is > 0 ? Taxes.NameOf(i.TaxName) : "",
            TaxPercent = i.TaxPercent,
        }).ToList();

        // The subtotal sums the rounded amount of each line, not the raw minutes, so it matches
        // the lines the document shows.
        var subtotal = lines.Sum(l => l.AmountCents) + itemLines.Sum(l => l.AmountCents);
        // Totals are the taxes': self-consistent under any settings, and the same for the preview and
        // the finalized document, so the total on screen is the one that is billed.
        IReadOnlyList<Taxes.Taxed> taxed = [
            .. lines.Select(l => new Taxes.Taxed(l.AmountCents)),
            .. itemLines.Select(l => new Taxes.Taxed(l.AmountCents, l.TaxName, l.TaxPercent)),
        ];
        // Untaxed project lines are passed with only their amount, while one-off lines carry their
        // own tax name and percent, so taxes come from the contract settings together with any
        // per-item tax.
        var taxes = Taxes.Of(contract.Taxes, taxed);
        var taxCents = taxes.Sum(t => t.AmountCents);

        var data = new InvoiceData
        {
            From = new Party
            {
                Name = business.BusinessName,
                Address = business.BusinessAddress,
                Email = business.BusinessEmail,
                Phone = business.BusinessPhone,
            },
            BillTo = new Party
            {
                Name = contract.Name,
                Contact = contract.Contact,
                Address = contract.Address,
                Email = contract.Email,
            },
            TaxNumberLabel = business.TaxNumberLabel,
            TaxNumber = business.TaxNumber,
            PeriodStart = TimeSplit.Iso(period.Start),
            PeriodEnd = TimeSplit.Iso(period.End),
            IssueDate = TimeSplit.Iso(issueDate),
            DueDate = TimeSplit.Iso(issueDate.AddDays(contract.TermsDays)),
            TermsDays = contract.TermsDays,
            Currency = contract.Currency,
            Projects = lines,
            Items = itemLines,
            ContractTaxes = Taxes.Describe(contract.Taxes),
            SubtotalCents = subtotal,
            Taxes = taxes,
            TaxCents = taxCents,
            TotalCents = subtotal + taxCents,
            Notes = contract.InvoiceNotes,
            Footer = business.InvoiceFooter,
        };

        // The stored row copies the same dates and totals as the document data, so the saved
        // invoice and its rendered document always agree.
        var invoice = new Invoice
        {
            ContractId = contract.Id,
            PeriodStart = data.PeriodStart,
            PeriodEnd = data.PeriodEnd,
            IssueDate = data.IssueDate,
            DueDate = data.DueDate,
            Currency = contract.Currency,
            SubtotalCents = subtotal,
            TaxCents = taxCents,
            TotalCents = subtotal + taxCents,
            Data = data.ToJson(),
        };

        // These ids are exactly the entries and items behind the lines; with none, the draft does
        // not bill.
        return new InvoiceDraft(invoice, data,
            [.. picked.Select(e => e.Id)], [.. billable.Select(i => i.Id)]);
    }
}
