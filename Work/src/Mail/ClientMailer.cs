namespace Work.Mail;

/// <summary>The wording of the mail an invoice goes out with, its places filled in by the invoice:
/// {number}, {period}, {total}, {due}, {business} and {contact}.</summary>
public static class ClientMailer
{
    public const string DefaultSubject = "Invoice {number} from {business}";

    public const string DefaultBody = "Hello {contact},\r\n\r\nPlease find attached invoice {number} for {period}, "
        + "for {total}, due {due}.\r\n\r\nThank you,\r\n{business}";
}
