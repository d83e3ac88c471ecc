/*
 * Summarizes one period's logged work and capacity as minutes and cents. Time entries and extra
 * items in the period become taxable lines grouped by contract, then are priced and taxed per
 * contract. Capacity comes from the calendar and is priced only when a contract is shown.
 */
using Work.Model;
using Work.Time;

namespace Work.Billing;

public sealed record PeriodSummary(
    long LoggedMinutes,
    long LoggedCents,
    long AvailableMinutes,
    long? AvailableCents,
    string Currency)
{
    public static PeriodSummary Of(
        Period period,
        IEnumerable<Entry> entries,
        IReadOnlyList<global::Work.Model.Project> projects,
        IReadOnlyList<global::Work.Model.Contract> contracts,
        WorkCalendar calendar,
        global::Work.Model.Contract? shown,
        string defaultCurrency,
        IEnumerable<Item>? items = null)
    {
        // ToDictionary throws if two projects or two contracts share an Id.
        var projectById = projects.ToDictionary(p => p.Id);
        var contractById = contracts.ToDictionary(c => c.Id);
        var lines = new Dictionary<long, List<Taxes.Taxed>>();

        long loggedMinutes = 0, loggedCents = 0;
        void Add(long contractId, Taxes.Taxed line)
        {
            if (!lines.TryGetValue(contractId, out var s)) lines[contractId] = s = [];
            s.Add(line);
        }

        foreach (var byContract in entries
                     .Where(e => period.Contains(e.Date) && projectById.ContainsKey(e.ProjectId))
                     .GroupBy(e => projectById[e.ProjectId].ContractId))
        {
            // Entries whose project points to an unknown contract are dropped, so their minutes
            // are counted nowhere.
            if (!contractById.TryGetValue(byContract.Key, out var contract)) continue;
            foreach (var g in byContract.GroupBy(e => e.ProjectId))
            {
                var minutes = g.Sum(e => e.Minutes);
                loggedMinutes += minutes;
                // Minutes are priced once per project total, at the project's rate or, if that is
                // null, at the contract's rate.
                Add(contract.Id, new(Money.ForMinutes(minutes, projectById[g.Key].RateCents ?? contract.RateCents), "", null));
            }
        }
        foreach (var i in (items ?? []).Where(i => period.Contains(i.Date) && contractById.ContainsKey(i.ContractId)))
        {
            // Fixed items add money but no minutes.
            loggedMinutes += i.IsFixed ? 0 : i.Minutes;
            Add(i.ContractId, new(i.AmountCents, i.TaxName, i.TaxPercent));
        }
        foreach (var (contractId, contractLines) in lines)
        {
            // Taxes are computed per contract over all of its lines together, then added to the
            // line amounts.
            loggedCents += contractLines.Sum(l => l.AmountCents) +
                           Taxes.Of(contractById[contractId].Taxes, contractLines).Sum(t => t.AmountCents);
        }

        var availableMinutes = calendar.AvailableMinutes(period, shown);
        long? availableCents = null;
        // With no shown contract, available cents stay null.
        if (shown is { } c)
        {
            var subtotal = Money.ForMinutes(availableMinutes, c.RateCents);
            availableCents = subtotal + c.Taxes.Sum(t => Money.TaxOf(subtotal, t.Percent));
        }
        return new(loggedMinutes, loggedCents, availableMinutes, availableCents, shown?.Currency ?? defaultCurrency);
    }
}
