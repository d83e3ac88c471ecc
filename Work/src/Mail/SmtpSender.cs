using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace Work.Mail;

/// <summary>
/// Sends mail through the server the user sets up (Edit, Preferences, E-mail).
/// </summary>
/// <remarks>
/// The conversation is plain RFC 5321: EHLO, the server's security, authentication, MAIL
/// FROM, RCPT TO for each recipient, DATA, then the message written by <see cref="Compose"/>.
/// </remarks>
public static class SmtpSender
{
    /// <exception cref="SmtpException">The server refused, was unreachable or rejected the
    /// account; the message is the server's or the connection's own explanation.</exception>
    /// <exception cref="OperationCanceledException">Nothing went out because it was cancelled.</exception>
    public static async Task SendAsync(SmtpSettings settings, OutgoingMail mail,
        CancellationToken cancel = default)
    {
        // Checked before any address work or connection, so an unconfigured sender fails without
        // touching the network.
        if (!settings.Ready)
        {
            throw new SmtpException("No mail server is set up for sending (Edit, Preferences, E-mail).");
        }
        // The configured Bcc joins the envelope only, never the To header; trimming and a
        // case-insensitive Distinct mean "A@x" and " a@x" get a single RCPT.
        var recipients = mail.To
            .Concat(settings.Bcc.Length > 0 ? [settings.Bcc] : [])
            .Select(a => a.Trim())
            .Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Reached when every address was blank after trimming, so an empty or all-whitespace list
        // never opens a connection.
        if (recipients.Count == 0)
        {
            throw new SmtpException("The message has nobody to go to.");
        }
        // A CR or LF inside an address would end the MAIL FROM or RCPT TO line early and let the
        // rest be read as a further command.
        if (recipients.Any(a => a.Contains('\r') || a.Contains('\n'))
            || settings.FromAddress.Contains('\r') || settings.FromAddress.Contains('\n'))
        {
            throw new SmtpException("An address holds a line break.");
        }
        using var client = new TcpClient();
        // One linked source covers the whole conversation: the caller's token still cancels, and
        // the 60 seconds bound connect, handshake and every reply together rather than each step.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        try
        {
            await client.ConnectAsync(settings.Host, settings.Port, timeout.Token);
            Stream stream = client.GetStream();
            // "tls" wraps the socket before the greeting, so the 220 is read encrypted; "starttls"
            // reads it in plain text and upgrades later.
            if (settings.Security == "tls")
            {
                stream = await Secure(stream, settings.Host, timeout.Token);
            }
            var session = new Session(stream);
            await session.Expect(220, timeout.Token);
            var hello = "EHLO " + HelloName();
            var extensions = await session.Command(hello, 250, timeout.Token);
            if (settings.Security == "starttls")
            {
                // Refusing here keeps the password from ever going out over an unencrypted link
                // when STARTTLS was chosen.
                if (!extensions.Any(e => e.StartsWith("STARTTLS", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SmtpException(settings.Host
                        + " does not offer STARTTLS. Choose TLS (port 465), or no encryption if the server is on this network.");
                }
                await session.Command("STARTTLS", 220, timeout.Token);
                stream = await Secure(stream, settings.Host, timeout.Token);
                // The old reader may hold buffered plaintext, so a fresh Session reads from the
                // TLS stream, and EHLO is sent again because the server forgets the pre-TLS
                // extensions.
                session = new Session(stream);
                extensions = await session.Command(hello, 250, timeout.Token);
            }
            if (settings.UserName.Length > 0)
            {
                // An empty string when no AUTH line exists, which falls through to PLAIN below.
                var offered = extensions.FirstOrDefault(e => e.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase)) ?? "";
                // PLAIN is used whenever offered, and also when LOGIN is not offered; LOGIN is
                // used only when it is offered and PLAIN is not.
                if (offered.Contains("PLAIN", StringComparison.OrdinalIgnoreCase)
                    || !offered.Contains("LOGIN", StringComparison.OrdinalIgnoreCase))
                {
                    // SASL PLAIN is authzid NUL user NUL password, with an empty authzid, e.g.
                    // "\0me\0pw".
                    var token = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes("\0" + settings.UserName + "\0" + settings.Password));
                    // Marked secret so a refusal message never echoes the base64 credentials.
                    await session.Command("AUTH PLAIN " + token, 235, timeout.Token, true);
                }
                else
                {
                    await session.Command("AUTH LOGIN", 334, timeout.Token);
                    await session.Command(
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.UserName)),
                        334, timeout.Token, true);
                    await session.Command(
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Password)),
                        235, timeout.Token, true);
                }
            }
            await session.Command("MAIL FROM:<" + settings.FromAddress + ">", 250, timeout.Token);
            foreach (var recipient in recipients)
            {
                await session.Command("RCPT TO:<" + recipient + ">", 250, timeout.Token);
            }
            await session.Command("DATA", 354, timeout.Token);
            // The terminating ".\r\n" relies on Compose ending with CRLF; DotStuff runs first so
            // no body line can end the data early.
            await session.WriteRaw(DotStuff(Compose(settings, mail, DateTimeOffset.Now)) + ".\r\n", timeout.Token);
            await session.Expect(250, timeout.Token);
            // The message is already accepted after the 250 above, so QUIT failing must not turn
            // into an error.
            try
            {
                await session.Command("QUIT", 221, timeout.Token);
            }
            catch (Exception error) when (error is SmtpException or IOException or OperationCanceledException)
            {
                // Mail delivered is not undelivered because the server hung up early, or the
                // minute ran out waiting for its goodbye.
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The filter separates the 60-second timeout from the caller's own cancellation, which
            // still propagates as OperationCanceledException.
            throw new SmtpException(settings.Host + " did not answer within a minute.");
        }
        catch (SocketException error)
        {
            throw new SmtpException($"{settings.Host}:{settings.Port} could not be reached: {error.Message}");
        }
        catch (AuthenticationException error)
        {
            throw new SmtpException("The TLS connection with " + settings.Host + " failed: " + error.Message);
        }
    }

    private static async Task<Stream> Secure(Stream stream, string host, CancellationToken cancel)
    {
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
        // TargetHost is the configured host name, against which the server certificate's name is
        // checked.
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cancel);
        return ssl;
    }

    /// <summary>
    /// The name given in EHLO: this machine's host name when it holds only letters, digits,
    /// hyphens and dots, otherwise "localhost".
    /// </summary>
    private static string HelloName()
    {
        var machine = System.Net.Dns.GetHostName();
        // Host names with other characters could be rejected by a strict server in EHLO, so
        // "localhost" replaces them.
        return machine.Length > 0 && machine.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')
            ? machine
            : "localhost";
    }

    /// <summary>The complete RFC 5322 message: headers, then the body and each attachment as
    /// their own base64 part. Lines are CRLF-terminated.</summary>
    internal static string Compose(SmtpSettings settings, OutgoingMail mail, DateTimeOffset now)
    {
        // Twelve random bytes give 24 hex characters, making a clash with a base64 line
        // practically impossible; base64 cannot contain "=_", so no body line can match the
        // boundary.
        var boundary = "=_work_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        var host = settings.FromAddress.Contains('@')
            ? settings.FromAddress[(settings.FromAddress.IndexOf('@') + 1)..]
            : "localhost";
        var message = new StringBuilder();
        message.Append("From: ").Append(Address(settings.FromName, settings.FromAddress)).Append("\r\n");
        message.Append("To: ").Append(string.Join(", ",
            mail.To.Where(a => a.Trim().Length > 0).Select(a => "<" + a.Trim() + ">"))).Append("\r\n");
        message.Append("Subject: ").Append(Header(mail.Subject)).Append("\r\n");
        // Date is RFC 5322 style; "zzz" gives "+02:00", and dropping the colon gives "+0200".
        message.Append("Date: ").Append(now.ToString("ddd, dd MMM yyyy HH:mm:ss ",
            CultureInfo.InvariantCulture))
            .Append(now.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", "")).Append("\r\n");
        message.Append("Message-ID: <").Append(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)))
            .Append('@').Append(host).Append(">\r\n");
        message.Append("MIME-Version: 1.0\r\n");
        message.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n");
        message.Append("\r\n");
        message.Append("--").Append(boundary).Append("\r\n");
        message.Append("Content-Type: text/plain; charset=utf-8\r\n");
        message.Append("Content-Transfer-Encoding: base64\r\n\r\n");
        // Line endings are normalised to CRLF before base64, so "a\nb" and "a\r\nb" both become
        // "a\r\nb".
        message.Append(Base64Lines(Encoding.UTF8.GetBytes(
            mail.Body.Replace("\r\n", "\n").Replace("\n", "\r\n"))));
        foreach (var attachment in mail.Attachments)
        {
            // Quotes are stripped because the name sits inside a quoted parameter; an encoded name
            // never contains one.
            var name = Header(attachment.FileName).Replace("\"", "");
            message.Append("--").Append(boundary).Append("\r\n");
            message.Append("Content-Type: ").Append(attachment.ContentType)
                .Append("; name=\"").Append(name).Append("\"\r\n");
            message.Append("Content-Transfer-Encoding: base64\r\n");
            message.Append("Content-Disposition: attachment; filename=\"").Append(name).Append("\"\r\n\r\n");
            message.Append(Base64Lines(attachment.Content));
        }
        // The closing boundary has a trailing "--" and ends in CRLF, as required by the DATA
        // terminator.
        message.Append("--").Append(boundary).Append("--\r\n");
        return message.ToString();
    }

    private static string Address(string name, string address) =>
        name.Trim().Length == 0 ? "<" + address + ">" : Header(name.Trim()) + " <" + address + ">";

    /// <summary>A header that is just words and punctuation is written as it is; anything
    /// beyond that is encoded so it survives a server that does not speak UTF-8 headers.</summary>
    private static string Header(string value) =>
        value.All(c => c is >= ' ' and <= '~') ? value : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";

    /// <summary>base64 wrapped at the 76 columns RFC 2045 allows, CRLF after each line.</summary>
    private static string Base64Lines(byte[] bytes)
    {
        var all = Convert.ToBase64String(bytes);
        // Capacity is the text plus two bytes per full line plus one final CRLF, e.g. 152
        // characters gives 152 + 4 + 2.
        var wrapped = new StringBuilder(all.Length + all.Length / 76 * 2 + 2);
        for (var i = 0; i < all.Length; i += 76)
        {
            wrapped.Append(all, i, Math.Min(76, all.Length - i)).Append("\r\n");
        }
        return wrapped.ToString();
    }

    /// <summary>A line that is only "." ends the message; a dot at the start of a line in the
    /// body has to be doubled so it stays a dot.</summary>
    private static string DotStuff(string message) =>
        (message.StartsWith('.') ? "." : "") + message.Replace("\r\n.", "\r\n..", StringComparison.Ordinal);

    /// <summary>A conversation with the server: lines out, and the three-digit answers back.</summary>
    private sealed class Session
    {
        private Stream stream;
        private readonly StreamReader _reader;

        public Session(Stream stream)
        {
            this.stream = stream;
            // leaveOpen lets the stream be handed to SslStream after STARTTLS without the reader
            // closing it.
            _reader = new StreamReader(this.stream, Encoding.ASCII, false, 1024, leaveOpen: true);
        }

        /// <summary>Sends one command and returns the answer's text lines; with
        /// <paramref name="secret"/>, a refusal names "the sign-in" instead of the command.</summary>
        public async Task<List<string>> Command(string line, int expected, CancellationToken cancel,
            bool secret = false)
        {
            await WriteRaw(line + "\r\n", cancel);
            // A refusal names the verb only, e.g. "MAIL" for "MAIL FROM:<...>", so arguments are
            // not repeated.
            return await Expect(expected, cancel, secret ? "the sign-in" : line.Split(' ')[0]);
        }

        public async Task WriteRaw(string text, CancellationToken cancel)
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(text), cancel);
            await stream.FlushAsync(cancel);
        }

        /// <summary>Reads a reply, which may run over several lines ("250-..." then "250 ...").</summary>
        public async Task<List<string>> Expect(int expected, CancellationToken cancel, string? what = null)
        {
            var lines = new List<string>();
            string line;
            int code;
            do
            {
                line = await _reader.ReadLineAsync(cancel)
                    ?? throw new SmtpException("The mail server closed the connection.");
                // A reply shorter than three characters or without a numeric code aborts the
                // session.
                if (line.Length < 3 || !int.TryParse(line.AsSpan(0, 3), out code))
                {
                    throw new SmtpException("The mail server's answer was not SMTP: " + line);
                }
                // The text after the code and separator, e.g. "STARTTLS" from "250-STARTTLS"; a
                // bare "250" gives "".
                lines.Add(line.Length > 4 ? line[4..] : "");
            }
            while (line.Length > 3 && line[3] == '-');
            if (code != expected)
            {
                throw new SmtpException("The mail server refused " + (what ?? "the message") + ": " + line);
            }
            return lines;
        }
    }
}
