/*
 * String values naming the four states an invoice can be in.
 */
namespace Work.Model;

public static class InvoiceStatus
{
    public const string Draft = "draft";
    public const string Sent = "sent";
    public const string Paid = "paid";
    public const string Void = "void";
}
