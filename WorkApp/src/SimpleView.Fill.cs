using System.Globalization;
using Work.Billing;
using Work.Model;
using Work.Time;

namespace Work.App;

sealed partial class SimpleView {
    /// <summary>Write a line into its row: a line on an invoice, or one this user may not change, is read-only.</summary>
    void Fill(DataGridViewRow row, Item item) {
        row.Tag = item;
        var contract = _contracts.GetValueOrDefault(item.ContractId);
        string currency = contract?.Currency ?? _currency;
        row.Cells[WhoColumn].Value = _userNames.GetValueOrDefault(item.UserId) ?? "";
        row.Cells[ContractColumn].Value = contract?.Name ?? "";
        if (item.IsFixed) {
            // A fixed-price line's name is its own, typed in the cell.
            if (row.Cells[ItemColumn] is not DataGridViewTextBoxCell) row.Cells[ItemColumn] = new DataGridViewTextBoxCell();
            // Mono's setter inserts the cell rather than replacing it: the one pushed along goes.
            if (row.Cells.Count > _grid.Columns.Count) row.Cells.RemoveAt(ItemColumn + 1);
        } else if (row.Cells[ItemColumn] is DataGridViewComboBoxCell names) {
            // A service no longer in the list still shows its name.
            names.Items.Clear();
            names.Items.AddRange(_services.Select(s => (object)s.Name).Append(item.Name).Distinct().ToArray());
        }
        row.Cells[ItemColumn].Value = item.Name;
        row.Cells[TimeColumn].Value = item.IsFixed ? item.Quantity.ToString("0.####", CultureInfo.InvariantCulture) : TimeSplit.Duration(item.Minutes);
        row.Cells[RateColumn].Value = Money.Format(item.RateCents, currency) + (item.IsFixed ? "" : "/h");
        row.Cells[RateColumn].ReadOnly = !item.IsFixed;
        row.Cells[TaxColumn].Value = Taxes.Format(item.TaxName, item.TaxPercent);
        row.Cells[TotalColumn].Value = Money.Format(item.AmountCents, currency);
        bool invoiced = item.InvoiceId is { } invoice;
        row.ReadOnly = invoiced || !_mayWrite(item);
        row.Cells[RemoveColumn].Value = row.ReadOnly ? "" : "✕";
        row.DefaultCellStyle.ForeColor = invoiced ? Ui.Muted : Ui.Text;
        row.Cells[TotalColumn].ToolTipText = item.InvoiceId is { } id
            ? "On invoice " + _invoiceNumbers.GetValueOrDefault(id, "") : "";
    }
}
