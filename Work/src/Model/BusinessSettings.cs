using Work.Pdf;

namespace Work.Model;

/// <summary>What the invoice header prints about the sender.
/// Stored in the database's <c>settings</c> table, one key per field.</summary>
public sealed record BusinessSettings
{
	/// <summary>
	/// Every text field defaults to empty rather than null, so a header can be built before
	/// anything is configured.
	/// </summary>
	public string BusinessName { get; init; } = "";
	public string BusinessAddress { get; init; } = "";
	public string BusinessEmail { get; init; } = "";
	public string BusinessPhone { get; init; } = "";

	/// <summary>"GST/HST No.", "ABN", "VAT ID" — whatever the country calls it.</summary>
	public string TaxNumberLabel { get; init; } = "GST/HST No.";
	public string TaxNumber { get; init; } = "";

	/// <summary>
	/// The prefix is text and the counter is a separate long, so a prefix can change without the
	/// numbering starting over.
	/// </summary>
	public string InvoicePrefix { get; init; } = "INV-";
	/// <summary>
	/// Starts at 1, so the first invoice issued under the default prefix is numbered 1.
	/// </summary>
	public long NextInvoiceNumber { get; init; } = 1;

	public string InvoiceFooter { get; init; } = "Thank you for your business.";
	public string DefaultCurrency { get; init; } = "CAD";

	/// <summary>Invoice templates this business can find — user-editable, persisted in the
	/// settings table. Empty means the built-in default is offered on its own.</summary>
	public IReadOnlyList<InvoiceTemplate> InvoiceTemplates { get; init; } = [];
}
