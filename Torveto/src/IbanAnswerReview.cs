/*
 * Keeps only those answer statements whose IBANs pass the mod-97 checksum and lie inside verbatim
 * evidence quoted from a cited document passage. Apply scans each statement with Accounts and
 * ValidChecksum, then rescans the cited passages to collect the accounts that fall within evidence
 * spans. Dropped statements raise the rejection count and clear citation flags, and they move the
 * status to review or to no supported answer.
 */
using System.Globalization;
using System.Text.RegularExpressions;

internal static class IbanAnswerReview
{
    /// <summary>
    /// Anchored at both ends over the tokenized question, so a question that merely mentions IBAN
    /// among other words is left unchanged.
    /// </summary>
    private static readonly Regex ValueQuestion = new(
        @"\A(?:(?:aky|ake|ktory|ktore) (?:je )?|(?:uved|uvedte|najdi|napis|zisti|zobraz) (?:mi )?)?(?:iban(?: (?:cislo(?: (?:bankoveho )?uctu)?|(?:bankoveho )?uctu))?|cislo (?:bankoveho uctu |uctu )?(?:v tvare |vo formate )?iban)(?: (?:zhotovitela|dodavatela|objednavatela|odberatela|prijemcu|platitela|klienta|veritela|dlznika|spolocnosti|firmy|uctu|prijemkyne|odosielatela)| (?:ma|uviedol|pouziva) (?:zhotovitel|dodavatel|objednavatel|odberatel|prijemca|platitel|klient|veritel|dlznik))?(?: (?:na fakture|v zmluve|v spise|podla faktury|podla zmluvy))?\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A bare four-character start such as SK31 is extended afterwards with the spaced groups that
    /// NextGroup matches.
    /// </summary>
    private static readonly Regex AccountStart = new(
        @"(?<![\p{L}\p{Nd}])[A-Za-z]{2}[0-9]{2}[A-Za-z0-9]*(?![\p{L}\p{Nd}])");
    private static readonly Regex NextGroup = new(
        @"\G[\p{Zs}\t\r\n]+([A-Za-z0-9]{1,4})(?![\p{L}\p{Nd}])");

    internal static AskResult Apply(AskResult answer)
    {
        if (!answer.ModelCalled || answer.Statements.Count == 0 || answer.Status is not ("answered" or "needs_review" or "no_supported_answer")
            || !ValueQuestion.IsMatch(string.Join(' ', TxtProject.Tokenize(answer.Question))))
        {
            return answer;
        }

        var sources = answer.Sources.ToDictionary(source => source.Id, StringComparer.Ordinal);
        var statements = answer.Statements.Where(statement =>
        {
            var accounts = Accounts(statement.Text).Select(account => account.Account).ToArray();
            if (accounts.Length == 0 || accounts.Any(account => !ValidChecksum(account)))
            {
                return false;
            }

            var grounded = new HashSet<string>(StringComparer.Ordinal);
            foreach (var evidence in statement.Evidence ?? [])
            {
                // Evidence counts only if the statement cites that source and the source is a
                // document passage, not a user fact or a DocumentOnly entry.
                if (!statement.SourceIds.Contains(evidence.SourceId, StringComparer.Ordinal)
                    || !sources.TryGetValue(evidence.SourceId, out var source)
                    || source.UserFact != null
                    || source.DocumentOnly == true)
                {
                    continue;
                }

                var text = source.Passage.Text;
                // The quote must sit verbatim at StartIndex, and the bounds check keeps AsSpan
                // from throwing when the quote would run past the passage end.
                if (string.IsNullOrWhiteSpace(evidence.Text)
                    || evidence.StartIndex < 0
                    || evidence.StartIndex > text.Length - evidence.Text.Length
                    || !text.AsSpan(evidence.StartIndex, evidence.Text.Length).SequenceEqual(evidence.Text))
                {
                    continue;
                }

                // Accounts come from the whole passage, so one that starts before the quote or
                // runs past its end is not grounded.
                foreach (var account in Accounts(text))
                {
                    if (account.Start >= evidence.StartIndex && account.End <= evidence.StartIndex + evidence.Text.Length)
                    {
                        grounded.Add(account.Account);
                    }
                }
            }

            return accounts.All(grounded.Contains);
        }).ToArray();
        var removed = answer.Statements.Count - statements.Length;
        // Sources that back only dropped statements lose their Cited flag.
        var cited = statements.SelectMany(statement => statement.SourceIds).ToHashSet(StringComparer.Ordinal);
        return answer with
        {
            Statements = statements,
            Sources = answer.Sources.Select(source => source with { Cited = cited.Contains(source.Id) }).ToArray(),
            RejectedStatements = answer.RejectedStatements + removed,
            Status = statements.Length == 0 ? "no_supported_answer" : removed > 0 ? "needs_review" : answer.Status
        };
    }

    private static IEnumerable<(string Account, int Start, int End)> Accounts(string text)
    {
        var match = AccountStart.Match(text);
        while (match.Success)
        {
            var account = match.Value.ToUpperInvariant();
            var end = match.Index + match.Length;
            if (account.Length == 4)
            {
                for (var group = NextGroup.Match(text, end); group.Success; group = NextGroup.Match(text, end))
                {
                    var value = group.Groups[1].Value;
                    // A following all-letter word ends the account once the collected value
                    // already passes the checksum, unless that word is four uppercase letters.
                    if (value.All(char.IsAsciiLetter) && (value.Length != 4 || value.Any(char.IsLower)) && ValidChecksum(account))
                    {
                        break;
                    }

                    account += value.ToUpperInvariant();
                    end += group.Length;
                    // A group shorter than four characters can only be the last one, and more than
                    // 34 characters exceeds any valid length.
                    if (value.Length != 4 || account.Length > 34)
                    {
                        break;
                    }
                }
            }

            if (account.Length >= 15)
            {
                yield return (account, match.Index, end);
            }

            match = AccountStart.Match(text, end);
        }
    }

    private static bool ValidChecksum(string account)
    {
        // NumberStyles.None rejects signs or spaces in the check digits.
        if (account.Length is < 15 or > 34
            || !int.TryParse(account.AsSpan(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var control)
            || control is < 2 or > 98)
        {
            return false;
        }

        var remainder = 0;
        // The first four characters move to the end and letters map to 10..35, so G adds two
        // digits as remainder*100 + 16. Reducing mod 97 at each step keeps the value within int.
        foreach (var character in account[4..] + account[..4])
        {
            remainder = char.IsAsciiDigit(character)
                ? (remainder * 10 + character - '0') % 97
                : (remainder * 100 + char.ToUpperInvariant(character) - 'A' + 10) % 97;
        }

        return remainder == 1;
    }
}
