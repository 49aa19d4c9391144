// Stand-in for the outside library's e-mail sender (Gemstone.Net.Smtp.Mail), sending through an SMTP
// server with System.Net.Mail.

using System.Net;
using System.Net.Mail;

namespace Gemstone.Net.Smtp;

/// <summary>
/// An e-mail message with its SMTP server; it can be sent again after its body or attachments change.
/// </summary>
public class Mail
{
    /// <summary>Gets or sets the sender's address.</summary>
    public string From { get; set; } = "";

    /// <summary>Gets or sets the recipients, separated by <c>,</c> or <c>;</c>.</summary>
    public string ToRecipients { get; set; } = "";

    /// <summary>Gets or sets the carbon-copy recipients, separated by <c>,</c> or <c>;</c>.</summary>
    public string? CcRecipients { get; set; }

    /// <summary>Gets or sets the blind carbon-copy recipients, separated by <c>,</c> or <c>;</c>.</summary>
    public string? BccRecipients { get; set; }

    public string? Subject { get; set; }

    /// <summary>Gets or sets the body, sent as plain text.</summary>
    public string? Body { get; set; }

    /// <summary>Gets or sets the paths of the files to attach, separated by <c>;</c>.</summary>
    public string? Attachments { get; set; }

    /// <summary>Gets or sets the SMTP server as <c>host</c> or <c>host:port</c> (port 25 when none is given).</summary>
    public string SmtpServer { get; set; } = "localhost";

    /// <summary>Gets or sets the user name for the server; none: no authentication.</summary>
    public string? UserName { get; set; }

    public string? Password { get; set; }

    /// <summary>Gets or sets whether the connection to the server uses TLS.</summary>
    public bool EnableSSL { get; set; }

    /// <summary>Sends the message; throws when the server cannot be reached or refuses it.</summary>
    public void Send()
    {
        // Disposing the message closes the attached files, so they can be written again.
        using MailMessage message = new() { From = new MailAddress(From), Subject = Subject ?? "", Body = Body ?? "", IsBodyHtml = false };

        AddAddresses(message.To, ToRecipients);
        AddAddresses(message.CC, CcRecipients);
        AddAddresses(message.Bcc, BccRecipients);

        foreach (string path in Split(Attachments, ';'))
        {
            Attachment attachment = new(path);
            attachment.ContentDisposition!.FileName = Path.GetFileName(path);
            message.Attachments.Add(attachment);
        }

        string[] server = SmtpServer.Trim().Split(':');
        using SmtpClient client = new(server[0], server.Length > 1 ? int.Parse(server[1]) : 25) { EnableSsl = EnableSSL };

        if (!string.IsNullOrWhiteSpace(UserName))
            client.Credentials = new NetworkCredential(UserName, Password);

        client.Send(message);
    }

    private static void AddAddresses(MailAddressCollection addresses, string? list)
    {
        foreach (string address in Split(list, ',', ';'))
            addresses.Add(address);
    }

    private static IEnumerable<string> Split(string? list, params char[] separators) =>
        (list ?? "").Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
