namespace Work.Mail;

/// <summary>One recipient-facing message with its attachments.</summary>
public sealed record OutgoingMail(
	IReadOnlyList<string> To,
	string Subject,
	string Body,
	IReadOnlyList<Attachment> Attachments);

/// <summary>
/// Content is held whole in memory as bytes, so each attachment is fully loaded before the message
/// is built.
/// </summary>
public sealed record Attachment(string FileName, string ContentType, byte[] Content);
