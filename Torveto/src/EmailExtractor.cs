/*
 * Turns an .eml message into plain text through MimeKit: the sender, recipients, date and subject
 * as Slovak header lines, then the plain-text body, or the HTML body through HtmlExtractor when
 * there is no plain one. Attachments are not read; their names are listed in a warning.
 */
using System.Text;
using MimeKit;

internal static class EmailExtractor
{
    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        if (bytes.Length > 25 << 20) throw new InvalidDataException();
        using var stream = new MemoryStream(bytes, writable: false);
        var message = MimeMessage.Load(stream);
        var text = new StringBuilder();
        text.AppendLine("Od: " + message.From);
        text.AppendLine("Komu: " + message.To);
        if (message.Cc.Count > 0) text.AppendLine("Kópia: " + message.Cc);
        if (message.Date != DateTimeOffset.MinValue) text.AppendLine("Dátum: " + message.Date.ToString("d. M. yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        text.AppendLine("Predmet: " + message.Subject);
        text.AppendLine();
        var body = message.TextBody;
        if (body is null && message.HtmlBody is { } html)
            body = HtmlExtractor.Extract(Encoding.UTF8.GetBytes(html)).Text;
        text.Append(body);
        var attachments = message.Attachments.Select(a => a.ContentDisposition?.FileName ?? a.ContentType.Name).OfType<string>().ToArray();
        List<string> warnings = attachments.Length == 0 ? [] : ["Prílohy e-mailu nie sú zahrnuté: " + string.Join(", ", attachments) + "."];
        return string.IsNullOrWhiteSpace(body)
            ? new DocumentExtractionResult(text.ToString(), [], DocumentExtractionStatus.Partial, [.. warnings, "E-mail nemá čitateľné telo správy."])
            : new DocumentExtractionResult(text.ToString(), [], DocumentExtractionStatus.Success, warnings);
    }
}
