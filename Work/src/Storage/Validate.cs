using System.Globalization;
using System.Text.RegularExpressions;
using Work.Model;

namespace Work.Storage;

/// <summary>
/// The rules on what is stored, checked wherever it is changed.
/// </summary>
static class Validate
{
    /// <summary>A quantity, in the units it is entered in, has no bigger an upper bound.</summary>
    public static readonly decimal MaxQuantity = 1_000_000m;

    /// <summary>What one item may be billed, in minutes: 9999:59.</summary>
    public const int MaxItemMinutes = 599_999;

    public static void Contract(Work.Model.Contract c)
    {
        // A name of only spaces counts as no name.
        if (c.Name.Trim().Length == 0)
            throw new StoreException("A contract needs a name.", 400);
        if (c.RateCents < 0)
            throw new StoreException("The hourly rate cannot be less than nothing.", 400);
        if (!Schedules.All.Contains(c.Schedule))
            throw new StoreException("Choose how the contract is billed.", 400);
        if (!DateOnly.TryParseExact(c.AnchorDate, "yyyy-MM-dd", out _))
            throw new StoreException("The first day of the billing periods is not a date.", 400);

        var hours = c.HoursPerDay;
        // Both bounds apply: zero is rejected and 24 is accepted.
        if (hours <= 0 || hours > 24) throw new StoreException("A working day is more than no hours and at most 24.", 400);

        // Each character is a day digit from 1 to 7. An empty string passes this check.
        if (c.Workdays.Any(ch => ch is < '1' or > '7'))
            throw new StoreException("The workdays are not right.", 400);

        // Both 0 and 365 are allowed.
        if (c.TermsDays is < 0 or > 365) throw new StoreException("The payment terms are from 0 to 365 days.", 400);
        // One bad tax rejects the whole contract. A contract with no taxes passes.
        if (c.Taxes.Any(t => t.Name.Trim().Length == 0 || t.Percent is < 0 or > 100))
            throw new StoreException("Each tax needs a name and a percentage from 0 to 100.", 400);

        // Only the length after trimming is checked, so " CAD " passes and is not rewritten here.
        if (c.Currency.Trim().Length is < 3 or > 3)
            throw new StoreException("The currency is a code of three letters: CAD, USD, EUR.", 400);

        if (c.InvoiceTemplate.Trim().Length > 100)
            throw new StoreException("The invoice template's id is at most 100 characters.", 400);

        if (!InvoiceMethods.All.Contains(c.InvoiceMethod))
            throw new StoreException("Choose how the contract is invoiced: detailed or simple.", 400);

        // The cleaned list this returns is not used here; the call only checks the addresses.
        Repositories(c.Repositories);
    }

    /// <summary>
    /// The addresses the contract watches, each trimmed; blanks dropped, exact
    /// duplicates dropped once each. Fifty is far more repositories than one
    /// contract ever watches, and every one of them costs the changelog a scan.
    /// </summary>
    public static List<string> Repositories(IEnumerable<string> urls)
    {
        // The addresses are compared exactly, by ordinal, so two that differ only in letter case
        // are both kept.
        var list = urls.Select(u => u.Trim()).Where(u => u.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // The limit counts addresses after blanks and duplicates are dropped.
        if (list.Count > 50) throw new StoreException("A contract has at most 50 repositories.", 400);
        // Rejects any control character, newlines and tabs included, so each address stays on one
        // line.
        if (list.Any(u => u.Length > 500 || u.Any(char.IsControl)))
            throw new StoreException("A repository's address is at most 500 characters, on one line.", 400);
        return list;
    }

    public static void Project(Work.Model.Project p)
    {
        if (p.Name.Trim().Length == 0)
            throw new StoreException("A project needs a name.", 400);
        if (p.RateCents is < 0)
            throw new StoreException("The hourly rate cannot be less than nothing.", 400);
        // Needs a leading # and exactly six hex digits in either case, for example #1A2b3C. The
        // three-digit form fails.
        if (!Regex.IsMatch(p.Color, "^#[0-9A-Fa-f]{6}$"))
            throw new StoreException("The color is not right.", 400);
    }

    /// <summary>
    /// A service, by its name and rate, and the tax its items carry when nothing
    /// more is recorded — a percentage from 0 to 100, or none.
    /// </summary>
    public static void Service(Work.Model.Service s)
    {
        if (s.Name.Trim().Length is 0 or > 191)
            throw new StoreException("A service needs a name, at most 191 characters.", 400);
        if (s.RateCents < 0)
            throw new StoreException("The hourly rate cannot be less than nothing.", 400);
        OwnTax(s.TaxName, s.TaxPercent);
    }

    /// <summary>
    /// A product, by its name, price and tax — the same rules a service's are.
    /// </summary>
    public static void Product(Work.Model.Product p)
    {
        if (p.Name.Trim().Length is 0 or > 191)
            throw new StoreException("A product needs a name, at most 191 characters.", 400);
        if (p.PriceCents < 0)
            throw new StoreException("The price cannot be less than nothing.", 400);
        OwnTax(p.TaxName, p.TaxPercent);
    }

    /// <summary>
    /// The tax an item carries on its own: none at all, or a percentage from 0 to
    /// 100, under a name of at most 100 characters.
    /// </summary>
    public static void OwnTax(string name, decimal? percent)
    {
        // A null percent matches neither bound, so an item with no tax passes.
        if (percent is < 0 or > 100)
            throw new StoreException("A tax is a percentage from 0 to 100.", 400);
        // A blank name is allowed, even when a percentage is given.
        if (name.Trim().Length > 100)
            throw new StoreException("A tax's name is at most 100 characters.", 400);
    }

    public static void Item(Work.Model.Item i)
    {
        if (!ItemKinds.All.Contains(i.Kind))
            throw new StoreException("An item is time or so many of something.", 400);
        if (i.Name.Trim().Length is 0 or > 191)
            throw new StoreException("An item needs a name, at most 191 characters.", 400);
        if (i.RateCents < 0)
            throw new StoreException(i.IsFixed ? "The price cannot be less than nothing." : "The hourly rate cannot be less than nothing.", 400);
        if (i.Minutes is < 0 or > MaxItemMinutes)
            throw new StoreException("The time billed is from 0:00 to 9999:59.", 400);
        // Rejects more than four decimal places. For example, 1.23456 rounds to 1.2346, which
        // differs from it. A value like 1.50000 passes.
        if (i.Quantity < 0 || i.Quantity > MaxQuantity || decimal.Round(i.Quantity, 4) != i.Quantity)
            throw new StoreException("The quantity is from 0 to 1,000,000, to 4 decimal places.", 400);
        // Needs exactly yyyy-MM-dd, so 2-1-5 fails.
        if (!DateOnly.TryParseExact(i.WorkDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new StoreException("The item's day is not a date.", 400);
        OwnTax(i.TaxName, i.TaxPercent);
    }
}
