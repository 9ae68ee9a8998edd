/*
 * Per-document knowledge through its entry against the model stand-in, read with its coverage and
 * decided on; and the rules the research jobs rest on: Slovak dates, deadlines grouped across
 * contract amendments.
 */
using Torveto.Local.Pilot;

/// <summary>
/// Shares one ModelStandIn across the class through IClassFixture. The first test runs build, read,
/// coverage and decision on one prepared case, in that order and on the same paths. The other tests
/// check date extraction and term grouping directly on text and events, with no model.
/// </summary>
public sealed class KnowledgeTests(ModelStandIn stub) : IClassFixture<ModelStandIn>
{
    [Fact]
    public async Task Knowledge_is_built_read_with_coverage_and_a_proposal_edited()
    {
        var (paths, project, projectId) = ResearchCase.Prepare(("zmluva.txt", ResearchCase.Contract));
        var selection = ResearchCase.All(project);
        using var model = stub.Model();

        var built = await KnowledgeWorkflow.BuildAsync(paths, selection, model, default);

        var read = KnowledgeWorkflow.Read(paths, selection, model.ModelName);
        Assert.Equal(built.Documents.Count, read.Documents.Count);
        Assert.Equal(1, KnowledgeWorkflow.GetCoverage(paths, project, projectId).CompletedDocuments);
        var proposal = KnowledgeDecisions.Read(paths, read).Proposals[0];
        var decided = KnowledgeDecisions.Decide(paths, model.ModelName, selection, false, proposal.ProposalId,
            proposal.Revision, "edit", "Zmluva o dielo bola podpísaná 12. marca 2024.");
        Assert.Equal("Zmluva o dielo bola podpísaná 12. marca 2024.", decided.Proposals.Single(p => p.ProposalId == proposal.ProposalId).CurrentText);
        // This second decision reuses the revision the edit was made against, and the test expects
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => KnowledgeDecisions.Decide(paths, model.ModelName, selection, false,
            proposal.ProposalId, proposal.Revision, "verify", null));
    }

    /// <summary>
    /// A sentence with two dates must give null, just as a sentence with no date does.
    /// </summary>
    [Theory]
    [InlineData("Zmluvu podpísali dňa 12. marca 2024.", "2024-03-12")]
    [InlineData("Lehota uplynie 1.6.2024.", "2024-06-01")]
    [InlineData("Od 1. júna 2024 do 30. júna 2024.", null)]
    [InlineData("Bez dátumu.", null)]
    public void Slovak_dates_give_one_date_or_none(string text, string? expected) =>
        Assert.Equal(expected, ResearchEventDates.SingleDate(text)?.ToString("yyyy-MM-dd"));

    [Fact]
    public void An_amendment_deadline_joins_the_group_of_the_original_clause()
    {
        var (_, project, _) = ResearchCase.Prepare(
            ("1_zmluva.txt", "Zmluva č. 7/2024\nČl. 3 Zhotoviteľ odovzdá dielo najneskôr do 30. júna 2024.\nObe strany podpísali zmluvu dňa 12. marca 2024.\n"),
            ("2_dodatok.txt", "Dodatok č. 1 k zmluve č. 7/2024\nTermín odovzdania diela podľa čl. 3 sa mení na 31. júla 2024.\nObe strany podpísali dodatok dňa 1. júna 2024.\n"));
        // Ordering by path puts the contract first and the amendment second. Each event takes the
        // second line of its text, which holds the deadline.
        var events = project.Documents.OrderBy(document => document.RelativePath).Select(document =>
        {
            var text = project.ReadFullText(document.Id);
            var line = text.Split('\n')[1];
            return new ResearchTimelineEvent(ResearchEventDates.SingleDate(line)!.Value, ["deadline"], line, document.Id,
                document.RelativePath, document.Sha256, "", 2, text.IndexOf(line), line);
        }).ToList();

        TimelineTermGrouping.Assign(project, events, default);

        Assert.NotNull(events[0].TermGroup);
        // The amendment's 31 July date must land in the same non-null group as the contract's 30
        // June clause.
        Assert.Equal(events[0].TermGroup, events[1].TermGroup);
    }
}
