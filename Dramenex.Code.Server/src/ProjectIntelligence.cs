/*
 * Declares two write request bodies, each carrying an idempotency key: one pairs a revision
 * transition with a JSON payload, the other holds a publication manifest.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Payload stays an untyped JsonElement, so this record does not fix its shape.
/// </summary>
internal sealed record ProjectIntelligenceWriteBody(
    ProjectIntelligenceRevisionTransition Transition,
    JsonElement Payload,
    string IdempotencyKey);

internal sealed record ProjectIntelligencePublicationWriteBody(
    ProjectIntelligencePublicationManifest Manifest,
    string IdempotencyKey);
