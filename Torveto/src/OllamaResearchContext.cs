/*
 * Holds one model's context configuration and answers whether a prompt fits in it. The input
 * estimate, the output budget and a fixed reserve are all subtracted from the context size. The
 * fingerprint hashes every configuration input, so any change to the model, budgets, template,
 * runtime or endpoint produces a different value.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Deterministic conservative accounting for text studied through a context window.
// Token counts are different between models, whereas the experiment record stores runtime input
// identity and budgets. Each UTF-8 byte is charged as one token plus fixed chat/control overhead.
internal sealed class OllamaResearchContext
{
    /// <summary>
    /// Charged once in every estimate, and also the lower bound of the reserve.
    /// </summary>
    private const int MessageOverheadTokens = 256;
    private readonly int templateBytes;
    private readonly int reserveTokens;

    internal OllamaResearchContext(string modelName, string modelDigest, int contextTokens, int outputTokens,
        string template = "", string runtimeVersion = "", string endpointIdentity = "")
    {
        // The context window must be larger than the output budget.
        if (outputTokens <= 0 || contextTokens <= outputTokens)
            throw new ArgumentOutOfRangeException(nameof(contextTokens));
        ModelName = modelName;
        ModelDigest = modelDigest;
        ContextTokens = contextTokens;
        OutputTokens = outputTokens;
        RuntimeVersion = runtimeVersion;
        EndpointIdentity = endpointIdentity;
        templateBytes = Encoding.UTF8.GetByteCount(template);
        // 5% of the context window, but at least the message/control overhead, is always reserved.
        reserveTokens = Math.Max(MessageOverheadTokens, contextTokens / 20);
        // The anonymous object serializes in declaration order, and the version field separates it
        // from other layouts. Raw template text is hashed, not its byte count.
        Fingerprint = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = 2,
            modelName,
            modelDigest,
            contextTokens,
            outputTokens,
            template,
            runtimeVersion,
            endpointIdentity
        })));
    }

    internal string ModelName { get; }
    internal string ModelDigest { get; }
    internal int ContextTokens { get; }
    internal int OutputTokens { get; }
    internal string RuntimeVersion { get; }
    internal string EndpointIdentity { get; }
    internal string Fingerprint { get; }

    /// <summary>
    /// The checked sum throws OverflowException if the total exceeds int range.
    /// </summary>
    internal int EstimateInputTokens(string system, string input, string schema) =>
        checked(MessageOverheadTokens + templateBytes + Encoding.UTF8.GetByteCount(system)
            + Encoding.UTF8.GetByteCount(input) + Encoding.UTF8.GetByteCount(schema));

    internal bool Fits(string system, string input, string schema) =>
        RemainingInputBudget(system, input, schema) >= 0;

    /// <summary>
    /// Computed in long and clamped at int.MinValue. With context 8192, output 1024, reserve 409
    /// and an estimate of 6000, the result is 759.
    /// </summary>
    internal int RemainingInputBudget(string system, string input, string schema) =>
        (int)Math.Max(int.MinValue, (long)ContextTokens - OutputTokens - reserveTokens
            - EstimateInputTokens(system, input, schema));


    /// <summary>
    /// Applies the same budget to a bare text byte count that has no system prompt or schema; the
    /// long operand keeps the sum from overflowing.
    /// </summary>
    internal bool FitsTextBytes(int textBytes) =>
        textBytes + (long)MessageOverheadTokens + templateBytes + OutputTokens + reserveTokens <= ContextTokens;
}
