/*
 * Holds a fixed set of model definitions and answers lookups by id. The constructor validates each
 * definition and requires ids to be distinct under ordinal comparison. It then stores the set
 * twice: in a dictionary for TryGet and in a read-only array for GetAll, which keeps the input
 * order. The parameterless constructor supplies the three built-in definitions. Each of those is
 * pinned to an exact byte length, a SHA-256 digest and a commit-addressed HTTPS download URI.
 */
namespace Dramenex.LiteRt.Models;

/// <summary>
/// Pinned LiteRT-LM catalog.
/// </summary>
public sealed class LocalLiteRtModelCatalog : ILocalLiteRtModelCatalog
{
    /// <summary>
    /// Takes its id from DefaultModelId, so the default id and this definition cannot drift apart;
    /// using a constant declared further down is fine because constants are compile-time values.
    /// </summary>
    public static LocalLiteRtModelDefinition Qwen3_0_6B { get; } = new(
        Id: DefaultModelId,
        DisplayName: "Qwen3 0.6B (INT4)",
        ByteLength: 344_671_744,
        Sha256: "03e7da1eb1108b50dffaa9bb52cc7bcbad2eb0c66ca990267f480c1e545d2856",
        DownloadUri: new(
            "https://huggingface.co/litert-community/Qwen3-0.6B/resolve/" +
            "a6e678a1d43b3d67452aca8b3f4f9aa96e6c750b/Qwen3-0.6B_dynamic_wi4b32_afp32.litertlm"),
        ContextTokenLimit: 4096);

    public static LocalLiteRtModelDefinition Qwen3_1_7B { get; } = new(
        Id: "qwen3-1.7b",
        DisplayName: "Qwen3 1.7B (INT4)",
        ByteLength: 977_184_032,
        Sha256: "2a72330b504a6596d53a2c00923c57173b10f1b83e6a541213ffec08d1fc5de8",
        DownloadUri: new(
            "https://huggingface.co/litert-community/Qwen3-1.7B/resolve/" +
            "79bf0667b32ae025b972e5fe555fe72ca6e8816c/Qwen3-1.7B_dynamic_wi4b32_afp32.litertlm"),
        ContextTokenLimit: 4096);

    public static LocalLiteRtModelDefinition Gemma4E2B { get; } = new(
        Id: Gemma4E2BId,
        DisplayName: "Gemma 4 E2B-it",
        ByteLength: 2_588_147_712,
        Sha256: "181938105e0eefd105961417e8da75903eacda102c4fce9ce90f50b97139a63c",
        DownloadUri: new(
            "https://huggingface.co/litert-community/gemma-4-E2B-it-litert-lm/resolve/" +
            "b3ca0d2f076785a8f4b2219ddbd2bdb99954eae1/gemma-4-E2B-it.litertlm"),
        ContextTokenLimit: 8_192);

    public const string DefaultModelId = "qwen3-0.6b";
    public const string Gemma4E2BId = "gemma-4-e2b-it";

    private readonly IReadOnlyDictionary<string, LocalLiteRtModelDefinition> _definitions;
    private readonly IReadOnlyList<LocalLiteRtModelDefinition> _allDefinitions;

    /// <summary>
    /// The array order here is the order GetAll returns.
    /// </summary>
    public LocalLiteRtModelCatalog()
        : this(new[] { Qwen3_0_6B, Qwen3_1_7B, Gemma4E2B })
    {
    }

    public LocalLiteRtModelCatalog(IEnumerable<LocalLiteRtModelDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // Materialised once, so a lazily produced sequence is enumerated only once and validation,
        // the duplicate check and storage all see the same items.
        var modelDefinitions = definitions.ToArray();
        foreach (var definition in modelDefinitions)
        {
            definition.Validate();
        }

        // Example: two entries with id "a" give one distinct id against a length of two, so the
        // constructor throws before anything is stored.
        if (modelDefinitions.Select(definition => definition.Id).Distinct(StringComparer.Ordinal).Count() !=
            modelDefinitions.Length)
        {
            throw new ArgumentException("Model ids in the catalog must be unique.", nameof(definitions));
        }

        _definitions = modelDefinitions.ToDictionary(definition => definition.Id, StringComparer.Ordinal);
        // Wrapped read-only, so callers of GetAll cannot replace entries in the catalog's array.
        _allDefinitions = Array.AsReadOnly(modelDefinitions);
    }

    public IReadOnlyList<LocalLiteRtModelDefinition> GetAll()
    {
        return _allDefinitions;
    }

    /// <summary>
    /// Lookup is ordinal and case-sensitive, and on a miss definition is null; a null modelId makes
    /// the dictionary throw ArgumentNullException.
    /// </summary>
    public bool TryGet(string modelId, out LocalLiteRtModelDefinition? definition)
    {
        return _definitions.TryGetValue(modelId, out definition);
    }
}
