/// <summary>
/// One installed model's name, size, digest, completion flag, parameters and quantization.
/// </summary>
internal sealed record OllamaInstalledModel(string Name, long? SizeBytes, string? Digest, bool IsCompletion, string? ParameterSize, string? Quantization);
