/*
 * Turns time entries, plus optional reviewed items, into rows that carry a label, colour,
 * contract, user, date, minutes, cost and currency. It then groups those rows by the key that
 * groupBy selects and sums each group into a Bar. Weekday bars come back Monday to Sunday, and
 * every other grouping is ordered by most minutes first, then by name. Csv writes such a list of
 * bars under a date-range header.
 */
using Work.Model;

namespace Work.Billing;

/// <summary>A time summary: <c>groupBy</c> picks what gets counted — a project, a contract, a user or a weekday.</summary>
public static class TimeReport
{
    /// <summary>
    /// These are the keys Of accepts as groupBy. Any other value falls back to grouping by project,
    /// but its bars then take palette colours by position.
    /// </summary>
    public const string ByProject  = "project";
    public const string ByContract = "contract";
    public const string ByUser     = "user";
    public const string ByWeekday  = "weekday";

    /// <summary>
    /// Totals per project / contract / person / weekday — time, and cost where there is a
    /// rate. A group's currency is blank when it mixes currencies.
    /// </summary>
    public static IReadOnlyList<Bar> Of(
        IEnumerable<Entry> entries, IReadOnlyList<Project> projects, IReadOnlyList<Contract> contracts,
        IReadOnlyDictionary<long, string> users, string groupBy, string defaultCurrency,
        IEnumerable<Item>? items = null)
    {
        // Groups get colours by position, wrapping after eight. The first colour also stands in
        // for entries whose project is missing.
        var palette = new[] { "#0F766E", "#2196F3", "#FF9800", "#9C27B0", "#4CAF50", "#F44336", "#3F51B5", "#795548" };
        var projectOf  = projects.ToDictionary(p => p.Id);
        var contractOf = contracts.ToDictionary(c => c.Id);

        var rows = entries.Select(e =>
        {
            projectOf.TryGetValue(e.ProjectId, out var project);
            Contract? contract = project is null ? null : contractOf.GetValueOrDefault(project.ContractId);
            // The first rate found, project then contract, is used, else 0. An entry with no rate
            // still adds minutes but adds no cost.
            var rate = project?.RateCents ?? contract?.RateCents ?? 0;
            return new Row(
                project is null ? "(project removed)" : contract is null ? project.Name : $"{project.Name} - {contract.Name}",
                project?.Color ?? palette[0], contract, e.UserId, e.Date, e.Minutes, Money.ForMinutes(e.Minutes, rate), contract?.Currency ?? defaultCurrency);
        })
            // The reviewed totals count as well — as time, and as cost at what was agreed.
            .Concat((items ?? []).Select(i =>
            {
                // Items keep their own name and amount. Without a matching contract they take the
                // default currency, and they never carry a colour.
                var contract = contractOf.GetValueOrDefault(i.ContractId);
                return new Row(
                    contract is null ? i.Name : $"{i.Name} - {contract.Name}",
                    null, contract, i.UserId, i.Date, i.Minutes, i.AmountCents, contract?.Currency ?? defaultCurrency);
            }));

        IEnumerable<IGrouping<string, Row>> groups = groupBy switch
        {
            ByContract => rows.GroupBy(r => r.Contract?.Name ?? "(no contract)"),
            ByUser     => rows.GroupBy(r => users.GetValueOrDefault(r.UserId) ?? $"User {r.UserId}"),
            ByWeekday  => rows.GroupBy(r => r.Date.DayOfWeek.ToString()),
            _          => rows.GroupBy(r => r.Project),
        };
        // Project grouping uses the first row's colour, falling back to the palette when that row
        // came from an item. Currency is kept only when every row shares it: rows in EUR and USD
        // give a blank currency, while their amounts are still summed.
        var bars = groups.Select((g, i) => new Bar(
            g.Key, groupBy == ByProject ? g.First().Color ?? palette[i % palette.Length] : palette[i % palette.Length],
            g.Sum(r => r.Minutes), g.Sum(r => r.Amount),
            g.Select(r => r.Currency).Distinct().Count() == 1 ? g.First().Currency : ""))
            .ToList();

        if (groupBy == ByWeekday)
        {
            var order = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                                DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
            // Bar names parse back to DayOfWeek because weekday keys were made with
            // DayOfWeek.ToString().
            return bars.OrderBy(b => Array.IndexOf(order, Enum.Parse<DayOfWeek>(b.Name))).ToList();
        }
        // Bars with equal minutes are ordered by name, ignoring case.
        return bars.OrderByDescending(b => b.Minutes).ThenBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private sealed record Row(string Project, string? Color, Contract? Contract, long UserId, DateOnly Date, long Minutes, long Amount, string Currency);
    public sealed record Bar(string Name, string Color, long Minutes, long AmountCents, string Currency);

    public static string Csv(IReadOnlyList<Bar> bars, DateOnly from, DateOnly to)
    {
        var csv = new System.Text.StringBuilder();
        csv.AppendLine($"From,{from:yyyy-MM-dd},To,{to:yyyy-MM-dd}");
        csv.AppendLine("Name,Hours,Amount,Currency");
        foreach (var bar in bars)
            csv.AppendLine($"{TaxReport.Cell(bar.Name)},{Work.Time.TimeSplit.Hours(bar.Minutes)},{(bar.Currency == "" ? "" : Money.Plain(bar.AmountCents))},{bar.Currency}");
        return csv.ToString();
    }
}
