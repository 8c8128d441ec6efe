namespace Dramenex.Roaming;

/// <summary>
/// One entry of the bundle's message log. The content is carried only in encrypted form.
/// </summary>
public sealed record ResumeBundleMessage
{
    public required string Id { get; init; }

    public int Seq { get; init; }

    public string? LocalId { get; init; }

    public string ContentType { get; init; } = "encrypted";

    /// <summary>
    /// Required, so every entry carries ciphertext even when ContentType keeps its default.
    /// </summary>
    public required string ContentCiphertext { get; init; }

    public long CreatedAt { get; init; }
}
