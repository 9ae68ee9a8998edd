/*
 * Turns uploaded HTML bytes into plain text without loading external content. Input over the size
 * cap is rejected, and the bytes are parsed as UTF-8 unless a byte order mark says otherwise. The
 * tree is walked depth-first from body, or from the root if there is none. Non-content elements
 * are skipped, decoded text nodes are appended, and a line break is added before block elements.
 * Whitespace-only output is reported as Empty; otherwise it is Success with a warning that dynamic
 * content is missing.
 */
using System.Net;
using System.Text;
using HtmlAgilityPack;

internal static class HtmlExtractor
{
    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        // 5L << 20 is 5,242,880 bytes. Larger input throws before any parsing.
        if (bytes.Length > 5L << 20)
        {
            throw new InvalidDataException();
        }

        // Makes legacy code-page encodings available to Encoding lookups while the document loads.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var document = new HtmlAgilityPack.HtmlDocument
        {
            OptionFixNestedTags = true,
            OptionAutoCloseOnEnd = true,
        };
        using var stream = new MemoryStream(bytes, writable: false);
        document.Load(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var text = new StringBuilder();
        // An explicit stack, not recursion, so deeply nested markup cannot exhaust the call stack.
        var stack = new Stack<HtmlNode>();
        stack.Push(document.DocumentNode.SelectSingleNode("//body")
            ?? document.DocumentNode);
        while (stack.TryPop(out var node))
        {
            // Children of a skipped node are never pushed, so its whole subtree is dropped.
            if (node.NodeType == HtmlNodeType.Comment
                || node.Name is "head" or "script" or "canvas" or "iframe" or "style"
                    or "noscript" or "template" or "svg")
            {
                continue;
            }
            if (node.NodeType == HtmlNodeType.Text)
            {
                // Entities such as &amp; become characters. The trailing space keeps adjacent text
                // nodes from running together.
                text.Append(WebUtility.HtmlDecode(node.InnerText)).Append(' ');
            }
            else
            {
                if (node.Name is "p" or "div" or "br" or "tr" or "li"
                    or "h1" or "h2" or "h3" or "h4")
                {
                    text.AppendLine();
                }
                // Children are pushed last to first, so they pop in document order.
                for (var index = node.ChildNodes.Count - 1; index >= 0; index--)
                {
                    stack.Push(node.ChildNodes[index]);
                }
            }
            // Checked after every node. Output past 20,971,520 characters aborts with
            // InvalidDataException.
            if (text.Length > 20L << 20)
            {
                throw new InvalidDataException();
            }
        }
        var value = text.ToString().Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return new DocumentExtractionResult(
                "",
                Array.Empty<ExtractedPage>(),
                DocumentExtractionStatus.Empty,
                ["HTML neobsahuje čitateľný text."],
                true);
        }
        return new DocumentExtractionResult(
            value,
            Array.Empty<ExtractedPage>(),
            DocumentExtractionStatus.Success,
            ["HTML sa číta bez načítania externého obsahu; skripty, obrázky a " +
                "dynamicky vytvorený obsah nie sú zahrnuté."],
            true);
    }
}
