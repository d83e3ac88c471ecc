namespace Work.Mail;

/// <summary>
/// How to reach the outbound mail relay. Stored in the database's
/// <c>settings</c> table like the invoice header: optional from the start,
/// configurable from the first day there is a user's account to recover.
/// </summary>
public sealed record SmtpSettings
{
	/// <summary>Empty until configured. With it empty nothing is sent and the app
	/// says so — reset links are still logged, which keeps a fresh install
	/// usable for an administrator who can read the console.</summary>
	public string Host { get; init; } = "";

	/// <summary>587 with STARTTLS is the one that works almost everywhere now.
	/// 465 and implicit TLS covers the relays that predate it.</summary>
	public int Port { get; init; } = 587;

	/// <summary><c>starttls</c>, <c>tls</c> (implicit, port 465), or <c>none</c>.</summary>
	public string Security { get; init; } = "starttls";

	/// <summary>
	/// Left empty, no credentials are implied; whether authentication is attempted is decided by
	/// whoever sends.
	/// </summary>
	public string UserName { get; init; } = "";
	public string Password { get; init; } = "";

	/// <summary>
	/// Needed as well as Host before Ready reports true.
	/// </summary>
	public string FromAddress { get; init; } = "";
	public string FromName { get; init; } = "";

	/// <summary>Copies of everything that goes out. Useful while this is
	/// working out and no log of its own yet.</summary>
	public string Bcc { get; init; } = "";

	/// <summary>Whether there is anywhere to send from.</summary>
	public bool Ready => Host.Length > 0 && FromAddress.Length > 0;
}
