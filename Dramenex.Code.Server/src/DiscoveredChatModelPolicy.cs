/*
 * Decides whether a model entry found by listing a provider's models counts as a usable chat
 * model. When the entry's metadata is a JSON object, explicit lifecycle flags, lifecycle strings
 * and modality fields can reject it first. After that, OpenAI and Gemini adapters also reject ids
 * that match a pattern for non-chat model families. Any other adapter accepts whatever the
 * metadata checks let through.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Code.Server;

internal static class DiscoveredChatModelPolicy
{
  internal static bool IsEligible(string id, System.Text.Json.JsonElement row, string adapter)
  {
    if (row.ValueKind == JsonValueKind.Object)
    {
      // A property only rejects when present with that exact JSON kind, so a missing "active" or
      // "available" keeps the model; any non-blank shutdown_date rejects it.
      if (IsTrue(row, "deprecated") || IsFalse(row, "active") || IsFalse(row, "available") || IsFalse(row, "listable") || HasString(row, "shutdown_date")) return false;
      // Only the first string among status, lifecycle and stage is checked: with status "active"
      // and stage "deprecated", the model is kept.
      var lifecycle = String(row, "status") ?? String(row, "lifecycle") ?? String(row, "stage");
      if (lifecycle is not null && (lifecycle.Equals("deprecated", StringComparison.OrdinalIgnoreCase) || lifecycle.Equals("retired", StringComparison.OrdinalIgnoreCase) || lifecycle.Equals("disabled", StringComparison.OrdinalIgnoreCase))) return false;
      var modality = String(row, "modality"); if (modality is not null && !IsChatModality(modality)) return false;
      // A missing or empty output_modalities array passes; a non-empty one must contain "text".
      if (row.TryGetProperty("output_modalities", out var output) && output.ValueKind == JsonValueKind.Array && output.GetArrayLength() > 0 && !output.EnumerateArray().Any(value => value.ValueKind == JsonValueKind.String && value.GetString()!.Equals("text", StringComparison.OrdinalIgnoreCase))) return false;
      // A present but empty supportedGenerationMethods array rejects, and the "generateContent"
      // match is case-sensitive.
      if ((adapter == "gemini" || adapter == "gemini-oauth") && row.TryGetProperty("supportedGenerationMethods", out var methods) && methods.ValueKind == JsonValueKind.Array && !methods.EnumerateArray().Any(value => value.ValueKind == JsonValueKind.String && value.GetString() == "generateContent")) return false;
    }
    // "gpt-4o-realtime-preview" is rejected through "-realtime-", while "gpt-4o" matches neither
    // group and is kept.
    if (adapter == "openai" || adapter == "openai-oauth") return !Regex.IsMatch(id, @"(?:^|[:/])(dall-e|sora|whisper|tts|text-embedding|text-moderation|omni-moderation|babbage|davinci)(?:-|$)|(?:^|[-/])(image|audio|realtime|transcribe|tts|moderation|embedding|instruct|search)(?:-|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    if (!(adapter == "gemini" || adapter == "gemini-oauth")) return true;
    // "gemini-2.0-flash-live-001" is rejected through "-live-".
    return !Regex.IsMatch(id, @"^(imagen|veo|lyria|nano-banana)(?:-|$)|(?:^|-)(image|audio|tts|transcribe|embedding|live)(?:-|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  }

  private static bool IsChatModality(string modality) => modality.Equals("chat", StringComparison.OrdinalIgnoreCase) || modality.Equals("text", StringComparison.OrdinalIgnoreCase) || modality.Equals("reasoning", StringComparison.OrdinalIgnoreCase);
  private static string? String(System.Text.Json.JsonElement row, string name) => row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
  private static bool HasString(System.Text.Json.JsonElement row, string name) => !string.IsNullOrWhiteSpace(String(row, name));
  private static bool IsTrue(System.Text.Json.JsonElement row, string name) => row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
  private static bool IsFalse(System.Text.Json.JsonElement row, string name) => row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.False;
}
