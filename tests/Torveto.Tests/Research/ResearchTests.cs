/*
 * The research jobs through their entry points against the model stand-in: a passage-profile plan
 * and build, whole-document summaries (batched and local with sections), reading them back as the
 * sources change, and the citation review.
 */
using Torveto.Local.Pilot;

public sealed class ResearchTests(ModelStandIn stub) : IClassFixture<ModelStandIn>
{
    [Fact]
    public async Task Profiles_are_planned_built_and_go_stale_when_the_source_changes()
    {
        var (paths, project, _) = ResearchCase.Prepare(("zmluva.txt", ResearchCase.Contract));
        using var model = stub.Model();
        // A null selection plans over all documents. The one short contract needs exactly one
        // generation call.
        var plan = ResearchWorkflow.Plan(paths, null, model.ModelName);
        Assert.Equal(1, plan.GenerationCalls);

        // The build gets the plan's fingerprint, so it runs against the same inputs that were
        // planned.
        var result = await ResearchWorkflow.BuildAsync(paths, null, model, plan.Fingerprint, default);

        var profile = Assert.Single(result.Documents);
        Assert.Equal(1, profile.CompletedUnits);
        var point = profile.Parts.SelectMany(p => p.Points).First();
        // The first point's first citation quote must occur verbatim in the document's full text.
        Assert.Contains(point.Citations[0].Quote, project.ReadFullText(profile.DocumentId));
        // Appending a line changes the file and its hash. Reopening the folder records the change,
        // and the saved profile then reads as "stale".
        File.AppendAllText(Path.Combine(paths.SourceRoot, "zmluva.txt"), "Dodatok k zmluve.\n");
        ResearchCase.Open(paths.SourceRoot);
        Assert.Equal("stale", Assert.Single(ResearchWorkflow.ReadProfiles(paths).Documents).Status);
    }

    [Fact]
    public async Task Whole_summaries_keep_only_exact_quotes_and_refuse_a_changed_plan()
    {
        var (paths, project, _) = ResearchCase.Prepare(("zmluva.txt", ResearchCase.Contract), ("list.txt", "Výzva na zaplatenie zo dňa 2. apríla 2024.\n"));
        var selection = ResearchCase.All(project);
        using var model = stub.Model();
        var plan = ResearchWorkflow.PlanWhole(paths, selection, model.ModelName, 32_000, false);
        // The output token budget equals the sum of the per-unit estimates. The sum is cast to
        // long so it is compared in the same type.
        Assert.Equal(plan.Units.Sum(unit => (long)unit.EstimatedOutputTokens), plan.OutputTokenBudget);

        // A fingerprint of 64 zeros matches no plan, so the whole build refuses with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ResearchWorkflow.BuildWholeAsync(
            paths, selection, model, 32_000, new string('0', 64), default, _ => { }, false));
        var progress = new List<ResearchProgress>();
        // progress.Add collects every progress report in order. The last report must carry the
        // phase "completed".
        var result = await ResearchWorkflow.BuildWholeAsync(paths, selection, model, 32_000, plan.Fingerprint, default, progress.Add, false);

        Assert.Equal("completed", progress[^1].Phase);
        Assert.All(result.Documents, profile =>
        {
            Assert.Equal("ready", profile.Status);
            // Each fact's StartOffset must point at its quote exactly. Substring throws if the
            // offset runs past the text, and that also fails the test.
            Assert.All(profile.Summary!.Facts, fact => Assert.Equal(fact.Quote,
                project.ReadFullText(profile.DocumentId).Substring(fact.StartOffset!.Value, fact.Quote.Length)));
        });
    }

    [Fact]
    public async Task Local_summary_of_a_long_document_goes_through_sections_and_a_synthesis()
    {
        // Builds 40 lines. day % 28 + 1 keeps every day between 1 and 28: for example day 28 gives
        // 1 and day 40 gives 13. The text is long enough that planning splits it into more than
        // one section.
        var lines = Enumerable.Range(1, 40).Select(day => $"Dňa {day % 28 + 1}. mája 2024 zhotoviteľ odovzdal časť diela číslo {day}.");
        var (paths, project, _) = ResearchCase.Prepare(("dennik.txt", string.Join("\n", lines) + "\n"));
        using var model = stub.Model();
        var context = new OllamaResearchContext(model.ModelName, new string('a', 64), 4096, 1024);
        var plan = ResearchWorkflow.PlanLocalWhole(paths, ResearchCase.All(project), context, false);
        Assert.True(plan.SectionCalls > 1);

        // The same client is passed for both model arguments.
        var result = await ResearchWorkflow.BuildLocalWholeAsync(paths, ResearchCase.All(project), model, model,
            context, plan.Fingerprint, default, _ => { }, false);

        var profile = Assert.Single(result.Documents);
        // The total units are every section call plus one synthesis call.
        Assert.Equal(plan.SectionCalls + 1, profile.TotalUnits);
        Assert.NotEmpty(profile.Summary!.Facts);
        // Planning again after the build finds nothing left to generate, so the saved summary is
        // reused and no call is planned.
        var again = ResearchWorkflow.PlanLocalWhole(paths, ResearchCase.All(project), context, false);
        Assert.Equal(0, again.GenerationCalls);
    }

    [Fact]
    public async Task Citation_review_lists_saved_findings_as_changed_after_an_edit()
    {
        var (paths, project, projectId) = ResearchCase.Prepare(("zmluva.txt", ResearchCase.Contract));
        using var model = stub.Model();
        var selection = ResearchCase.All(project);
        var plan = ResearchWorkflow.PlanWhole(paths, selection, model.ModelName, 32_000, false);
        await ResearchWorkflow.BuildWholeAsync(paths, selection, model, 32_000, plan.Fingerprint, default, _ => { }, false);
        // Changing the price edits text the saved findings quote. Reopening the folder records the
        // new content.
        File.WriteAllText(Path.Combine(paths.SourceRoot, "zmluva.txt"), ResearchCase.Contract.Replace("12 000", "15 000"));
        ResearchCase.Open(paths.SourceRoot);

        // preferWhole: true reads the whole-document summaries built just above.
        var review = ResearchWorkflow.ReadCitationReview(paths, projectId, preferWhole: true);

        var item = Assert.Single(review.Items);
        // The document is listed as "changed", and its saved findings are still returned for
        // review.
        Assert.Equal("changed", item.Status);
        Assert.NotEmpty(item.Findings);
    }
}
