namespace Work.Mail;

/// <summary>A delivery failure, worded for the person at the console rather than
/// the protocol: "connection refused" and "535 5.7.3 Authentication Unsuccessful"
/// are what this layer saw, but what an administrator acts on is "the relay
/// rejected the username".</summary>
public sealed class SmtpException(string message) : Exception(message);
