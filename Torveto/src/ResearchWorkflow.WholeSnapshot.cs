internal static partial class ResearchWorkflow
{
    private sealed partial record WholeSnapshot;
}
