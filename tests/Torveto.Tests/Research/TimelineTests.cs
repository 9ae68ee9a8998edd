/*
 * The timeline and the knowledge jobs through their entry points: events from research findings,
 * user corrections and groups with undo; per-document knowledge with a decision; user facts with
 * their quoted links, groups, revisions and a fact taken from research.
 */
using Torveto.Local.Pilot;

/// <summary>
/// Shares one ModelStandIn across every test in the class, just as ResearchTests does.
/// </summary>
public sealed class TimelineTests(ModelStandIn stub) : IClassFixture<ModelStandIn>
{
    /// <summary>
    /// The actor for every user-knowledge change below is "local_unverified" with a null second
    /// value.
    /// </summary>
    private static readonly UserKnowledgeActor Local = new("local_unverified", null);

    /// <summary>
    /// Prepares a case and runs a local whole-document build so the timeline has research findings
    /// to show. The model client is disposed only after the build completes.
    /// </summary>
    private async Task<(ProjectPaths Paths, TxtProject Project, string ProjectId)> Researched(params (string, string)[] files)
    {
        var prepared = ResearchCase.Prepare(files);
        using var model = stub.Model();
        var selection = ResearchCase.All(prepared.Project);
        var context = new OllamaResearchContext(model.ModelName, new string('a', 64), 8192, 1024);
        var plan = ResearchWorkflow.PlanLocalWhole(prepared.Paths, selection, context, false);
        await ResearchWorkflow.BuildLocalWholeAsync(prepared.Paths, selection, model, model, context, plan.Fingerprint, default, _ => { }, false);
        return prepared;
    }

    [Fact]
    public void Court_portal_filing_dates_stand_on_the_timeline()
    {
        // The sample folder is read without any build, so the "ess" event comes from the folder's
        // own data and not from the model.
        var (paths, _, _) = ResearchCase.Open(CoreSamples.EssFolder());
        // Single with a predicate asserts that exactly one event has the origin "ess".
        var filing = Assert.Single(ResearchWorkflow.ReadTimeline(paths, null).Events, e => e.Origin == "ess");
        Assert.Equal(new DateOnly(2024, 1, 3), filing.Date);
        Assert.Equal("register", filing.EssSource);
    }

    [Fact]
    public async Task Timeline_events_can_be_hidden_corrected_added_grouped_and_the_group_undone()
    {
        var (paths, project, _) = await Researched(("zmluva.txt", ResearchCase.Contract));
        var timeline = ResearchWorkflow.ReadTimeline(paths, null);
        var first = timeline.Events[0];
        // An event's date must equal the single date that ResearchEventDates derives from its
        // finding text.
        Assert.Equal(ResearchEventDates.SingleDate(first.Finding), first.Date);
        Assert.Equal(first.Quote, project.ReadFullText(first.DocumentId).Substring(first.StartOffset, first.Quote.Length));

        // Keeps the revision from before the hide. Every change must name the current revision, so
        // reusing this old one afterwards throws.
        var stale = timeline.Revision;
        timeline = ResearchWorkflow.ChangeTimeline(paths, new("hide", timeline.Revision, Key: first.Key));
        Assert.Contains(timeline.HiddenEvents, e => e.Key == first.Key);
        Assert.Throws<InvalidOperationException>(() => ResearchWorkflow.ChangeTimeline(paths, new("restore", stale, Key: first.Key)));
        timeline = ResearchWorkflow.ChangeTimeline(paths, new("restore", timeline.Revision, Key: first.Key));
        // An edit keeps the earlier values in Original, which the next assertion checks against
        // the first event's date.
        timeline = ResearchWorkflow.ChangeTimeline(paths, new("edit", timeline.Revision, Key: first.Key, Date: new DateOnly(2024, 3, 13), Finding: "Opravené zistenie."));
        Assert.Contains(timeline.Events, e => e.Key == first.Key && e.Edited && e.Original!.Date == first.Date);
        // Adding an event creates one with the origin "manual". Single asserts there is exactly
        // one.
        timeline = ResearchWorkflow.ChangeTimeline(paths, new("add", timeline.Revision, Date: new DateOnly(2024, 7, 1), Finding: "Pojednávanie."));
        var manual = Assert.Single(timeline.Events, e => e.Origin == "manual");

        // The group joins the manual event and the research event under the label "Termíny".
        timeline = ResearchWorkflow.ChangeTimeline(paths, new("group-create", timeline.Revision, Keys: [manual.Key!, first.Key!], GroupName: "Termíny"));
        Assert.Equal("Termíny", timeline.Events.Single(e => e.Key == manual.Key).TermGroup!.Label);
        // Creating the group writes exactly one history entry, and that entry can be undone.
        var edit = Assert.Single(timeline.GroupHistory);
        Assert.True(edit.CanUndo);
        // Undo names the history entry by its Id and also carries the current revision.
        timeline = ResearchWorkflow.ChangeTimeline(paths, new("group-undo", timeline.Revision, HistoryId: edit.Id));
        Assert.Null(timeline.Events.Single(e => e.Key == manual.Key).TermGroup);
        // After the undo the entry stays in the history but can no longer be undone.
        Assert.False(timeline.GroupHistory[0].CanUndo);
    }

    [Fact]
    public async Task A_finding_links_to_its_timeline_event_and_back()
    {
        var (paths, project, _) = await Researched(("zmluva.txt", ResearchCase.Contract));
        var item = ResearchWorkflow.ReadTimeline(paths, null).Events[0];

        // Goes from an event to its profile by the event key, the document id and the source hash.
        // The single finding then leads back to the same event.
        var backlink = ResearchWorkflow.FindProfileForTimelineEvent(paths, new(item.Key!, item.DocumentId, item.SourceSha256), preferWhole: true);
        var finding = Assert.Single(backlink.Findings);
        var events = ResearchWorkflow.FindTimelineEventsForFinding(paths, finding, preferWhole: true);

        Assert.Equal(item.Key, Assert.Single(events).Key);
    }

    [Fact]
    public async Task User_fact_is_added_edited_grouped_and_taken_from_research()
    {
        var (paths, project, _) = await Researched(("zmluva.txt", ResearchCase.Contract));
        // The quote is the second line of the first passage. Its offset is found with IndexOf
        // inside that passage's text.
        var passage = project.ReadDocument(project.Documents[0].Id)[0];
        var quote = passage.Text.Split('\n')[1];
        var link = new UserKnowledgeLink(passage.DocumentId, project.Documents[0].Sha256, passage.Id, passage.Text.IndexOf(quote), quote, "context");

        var fact = UserKnowledge.Create(paths, "Zmluva bola podpísaná v marci.", Local, link);
        // Appending words to the quote makes it no longer match the passage text, so Create
        // refuses it.
        Assert.Throws<InvalidOperationException>(() => UserKnowledge.Create(paths, "Iná citácia.", Local, link with { Quote = quote + " navyše" }));
        // 1 is the revision the caller expects the fact to have. After this edit the fact is at
        // revision 2, so the archive below that still names 1 is refused.
        var edited = UserKnowledge.Update(paths, fact.Id, 1, "edit", Local, "Zmluva bola podpísaná 12. marca 2024.", link);
        Assert.Throws<InvalidOperationException>(() => UserKnowledge.Update(paths, fact.Id, 1, "archive", Local));
        // Revision 1 can still be read and keeps the first text.
        Assert.Equal("Zmluva bola podpísaná v marci.", UserKnowledge.ReadRevision(paths, fact.Id, 1).Revision.Text);
        // Groups carry their own GroupsRevision, which every group change must name.
        var view = UserKnowledge.ChangeGroups(paths, new("create", UserKnowledge.Read(paths, true).GroupsRevision, Name: "Zmluva"));
        var group = Assert.Single(view.Groups);
        view = UserKnowledge.ChangeGroups(paths, new("assign", view.GroupsRevision, group.Id, FactIds: [edited.Id]));
        Assert.Equal(group.Id, Assert.Single(view.Facts).GroupId);

        // "is var e" always matches, so the null branch is never taken. It only binds the first
        // event inside the expression.
        var finding = ResearchWorkflow.FindProfileForTimelineEvent(paths,
            ResearchWorkflow.ReadTimeline(paths, null).Events[0] is var e ? new(e.Key!, e.DocumentId, e.SourceSha256) : null, true).Findings[0];
        // Importing a research finding into the group keeps the finding's citation quote as the
        // new fact's link quote.
        var taken = UserKnowledge.ImportResearchFinding(paths, group.Id, finding, Local, true, default);
        Assert.Equal(finding.Citation.Quote, taken.Link.Quote);

        // The last free revision archives the fact, and the facts file stays readable.
        for (var revision = 2; revision < UserKnowledge.MaxRevisions - 1; revision++)
            UserKnowledge.Update(paths, fact.Id, revision, "edit", Local, $"Zmluva, revízia {revision}.");
        // Each edit in the loop names the current revision r and moves the fact to r + 1. The last
        // edit, at MaxRevisions - 2, leaves the fact at MaxRevisions - 1, and the archive names
        // that revision.
        UserKnowledge.Update(paths, fact.Id, UserKnowledge.MaxRevisions - 1, "archive", Local);
        // Read without the second argument still lists the archived fact, flagged as Archived.
        Assert.True(UserKnowledge.Read(paths).Facts.Single(item => item.Id == fact.Id).Archived);
    }
}
