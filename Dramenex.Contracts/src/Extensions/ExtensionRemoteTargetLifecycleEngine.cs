using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Places an extension package on a remote target machine and follows it there. Each document is
/// one command: <c>place</c> issues a ticket (intent "place", target truth "absent"), <c>transfer</c>
/// counts received bytes, <c>verify</c> checks the received checksum against the digest,
/// <c>ack</c> records the target's install at the ticket's generation, <c>remove</c> and
/// <c>rollback</c> change intent, <c>expire</c> ends tickets past their TTL, <c>inspect</c> reads.
/// A command that fails leaves the store as its last checkpoint; one that succeeds becomes the new
/// checkpoint, with an audit entry for each change.
/// </summary>
public static class ExtensionRemoteTargetLifecycle
{
    /// <summary>
    /// Every place command must carry all of these as non-blank strings. Version, signature, abi,
    /// capabilities, bytesTotal and ttl are optional.
    /// </summary>
    private static readonly string[] Required = ["accountId", "applicationId", "packageId", "digest", "sourceMachineId", "targetMachineId", "targetCellId"];

    public static ExtensionRemoteTargetLifecycleResult Apply(ExtensionRemoteTargetStore store, JsonElement document)
    {
        // Execute changes records in place before it can still fail. For example, verify stores
        // the checksum before comparing it. The restore below discards such partial changes.
        var result = Execute(store, document);
        if (result.Ok) store.Checkpoint = store.Snapshot();
        else store.Restore(store.Checkpoint);
        // The views are built after the checkpoint or restore, so a failed command reports the
        // store as it was kept.
        return result with { Placements = Placements(store), Audit = AuditView(store) };
    }

    private static ExtensionRemoteTargetLifecycleResult Execute(ExtensionRemoteTargetStore store, JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object) return Fail("invalid_document", "/", "The document must be an object.");
        var command = Str(document, "command");
        // A missing or non-integer time reads as 0.
        var now = Int(document, "now") ?? 0;
        if (command == "inspect") return new(true, "inspected", Store: El(StoreView(store)));
        if (command == "place") return Place(store, document, now);
        if (command == "expire") return Expire(store, document, now);
        if (command is not ("transfer" or "verify" or "ack" or "remove" or "rollback"))
            return Fail("unknown_command", "/command", $"Unknown command '{command}'.");

        var ticketId = Str(document, "ticketId");
        var placement = store.Placements.FirstOrDefault(item => item.TicketId == ticketId);
        if (placement is null) return Fail("unknown_ticket", "/ticketId", "No placement holds this ticket.");
        if (placement.Status is "expired" or "removed") return Fail("ticket_" + placement.Status, "/ticketId", $"The ticket is {placement.Status}.");
        // Generation is checked only when the document carries one as an integer. A command
        // without it acts on whatever generation the ticket is at.
        if (Int(document, "generation") is { } generation && generation != placement.Generation)
            return Fail("stale_generation", "/generation", $"The ticket is at generation {placement.Generation}.");

        switch (command)
        {
            case "transfer":
                // A missing byte count is a zero-byte transfer. With bytesTotal 100 and 60
                // received, 50 more is refused and nothing is added.
                var bytes = Int(document, "bytes") ?? 0;
                if (bytes < 0 || placement.BytesReceived + bytes > placement.BytesTotal)
                    return Fail("transfer_overrun", "/bytes", "More bytes than the package holds.");
                placement.BytesReceived += bytes;
                // With bytesTotal 0, an empty transfer already reaches "transferred", and verify
                // needs no transfer at all.
                placement.Status = placement.BytesReceived == placement.BytesTotal ? "transferred" : "transferring";
                break;
            case "verify":
                if (placement.BytesReceived != placement.BytesTotal) return Fail("transfer_incomplete", "/bytes", "The transfer has not completed.");
                // A missing checksum reads as null and never equals the digest.
                placement.Checksum = Str(document, "checksum");
                if (placement.Checksum != placement.Digest) return Fail("checksum_mismatch", "/checksum", "The received bytes do not match the digest.");
                placement.Verified = true;
                placement.Status = "verified";
                break;
            case "ack":
                if (!placement.Verified) return Fail("unverified", "/ticketId", "The target acknowledged bytes that were never verified.");
                // Under remove intent, the acknowledgement records the removal instead of an
                // install.
                if (placement.ControlIntent == "remove")
                {
                    placement.TargetTruth = "absent";
                    placement.InstalledDigest = null;
                    placement.Status = "removed";
                }
                else
                {
                    // The previous digest moves only when a different digest was installed.
                    // Installed A and digest B gives previous A, installed B. A repeated ack of B
                    // keeps previous A.
                    placement.PreviousDigest = placement.InstalledDigest != placement.Digest ? placement.InstalledDigest : placement.PreviousDigest;
                    placement.InstalledDigest = placement.Digest;
                    placement.TargetTruth = "installed";
                    placement.Status = "installed";
                }
                placement.Acked = true;
                // Every ack counts, including repeats of the same install.
                placement.SideEffects++;
                break;
            case "remove":
                placement.ControlIntent = "remove";
                // When nothing is installed there is nothing for the target to remove, so the
                // ticket ends at once. Otherwise it waits for an ack.
                placement.Status = placement.TargetTruth == "installed" ? "removing" : "removed";
                break;
            default:
                // With installed B and previous A, rollback targets A and keeps B as previous. The
                // new generation makes documents for the old one stale. The bytes must be
                // transferred and verified again.
                if (placement.PreviousDigest is null) return Fail("nothing_to_rollback", "/ticketId", "No earlier digest was installed here.");
                (placement.Digest, placement.PreviousDigest) = (placement.PreviousDigest, placement.InstalledDigest);
                placement.ControlIntent = "rollback";
                placement.Generation++;
                placement.Verified = placement.Acked = false;
                placement.BytesReceived = 0;
                placement.Status = "intended";
                break;
        }
        placement.LastMutation = command;
        placement.UpdatedAt = now;
        AddAudit(store, placement, command, "success", now, Str(document, "actor"), Str(document, "reason"));
        // An ack reports "acknowledged" rather than the resulting status.
        return Outcome(placement, command == "ack" ? "acknowledged" : placement.Status);
    }

    private static ExtensionRemoteTargetLifecycleResult Place(ExtensionRemoteTargetStore store, JsonElement document, int now)
    {
        foreach (var name in Required)
            if (string.IsNullOrWhiteSpace(Str(document, name))) return Fail("missing_" + name, "/" + name, $"{name} is required.");
        var digest = Str(document, "digest")!;
        if (!System.Text.RegularExpressions.Regex.IsMatch(digest, "^sha256:[0-9a-f]{64}$")) return Fail("invalid_digest", "/digest", "digest must be sha256:<hex>.");
        if (Str(document, "sourceMachineId") == Str(document, "targetMachineId")) return Fail("same_machine", "/targetMachineId", "The target must be another machine.");
        // Only the latest placement per key that has not ended can match or be superseded.
        var key = string.Join('/', Str(document, "accountId"), Str(document, "applicationId"), Str(document, "packageId"), Str(document, "targetMachineId"), Str(document, "targetCellId"));
        var live = store.Placements.LastOrDefault(item => item.PlacementKey == key && item.Status is not ("expired" or "removed"));
        // Placing the same digest again is answered with the ticket already issued.
        if (live is not null && live.Digest == digest) return Outcome(live, "matched") with { Matched = true };
        // The superseded ticket is expired without an audit entry of its own. The new ticket
        // carries the target truth and installed digest forward, at the next generation.
        if (live is not null)
        {
            live.Status = "expired";
            live.StaleReason = "superseded";
        }
        // With now 100 and ttl 30 the ticket expires at 130. Expire ends it only at a later now,
        // such as 131.
        var ttl = Int(document, "ttl");
        var placement = new RemoteTargetPlacementRecord
        {
            TicketId = $"rtt_{++store.Seq:D6}",
            Generation = (live?.Generation ?? 0) + 1,
            AccountId = Str(document, "accountId")!,
            ApplicationId = Str(document, "applicationId")!,
            PackageId = Str(document, "packageId")!,
            Digest = digest,
            Version = Str(document, "version"),
            Signature = Str(document, "signature"),
            SourceMachineId = Str(document, "sourceMachineId")!,
            TargetMachineId = Str(document, "targetMachineId")!,
            TargetCellId = Str(document, "targetCellId")!,
            Abi = document.TryGetProperty("abi", out var abi) && abi.ValueKind == JsonValueKind.Object ? JsonNode.Parse(abi.GetRawText())!.AsObject() : null,
            Capabilities = document.TryGetProperty("capabilities", out var caps) && caps.ValueKind == JsonValueKind.Array
                ? caps.EnumerateArray().Select(item => item.GetString() ?? "").ToList() : [],
            BytesTotal = Int(document, "bytesTotal") ?? 0,
            TargetTruth = live?.TargetTruth ?? "absent",
            InstalledDigest = live?.InstalledDigest,
            PreviousDigest = live?.InstalledDigest,
            IssuedAt = now,
            UpdatedAt = now,
            Ttl = ttl,
            ExpiresAt = ttl is { } seconds ? now + seconds : null,
            Actor = Str(document, "actor"),
            Reason = Str(document, "reason"),
            PlacementKey = key,
            LastMutation = "place",
        };
        store.Placements.Add(placement);
        // Tickets and audit entries share one sequence. A first place on an empty store gives
        // ticket rtt_000001 and audit rta_000002.
        AddAudit(store, placement, "place", "success", now, placement.Actor, placement.Reason);
        return Outcome(placement, "intended");
    }

    private static ExtensionRemoteTargetLifecycleResult Expire(ExtensionRemoteTargetStore store, JsonElement document, int now)
    {
        var expired = 0;
        // Installed placements are never ended by TTL. All other unfinished statuses are.
        foreach (var placement in store.Placements.Where(item => item.ExpiresAt is { } at && now > at && item.Status is not ("expired" or "removed" or "installed")))
        {
            placement.Status = "expired";
            placement.StaleReason = "ttl";
            placement.UpdatedAt = now;
            AddAudit(store, placement, "expire", "success", now, Str(document, "actor"), "ttl");
            expired++;
        }
        // Expiring nothing still succeeds, with a count of zero.
        return new(true, "expired", SideEffects: expired);
    }

    private static void AddAudit(ExtensionRemoteTargetStore store, RemoteTargetPlacementRecord placement, string command, string outcome, int now, string? actor, string? reason)
        => store.Audit.Add(new RemoteTargetAuditEntry
        {
            AuditId = $"rta_{++store.Seq:D6}", At = now, Actor = actor, Reason = reason, Command = command,
            Version = placement.Version, Digest = placement.Digest, AccountId = placement.AccountId,
            ApplicationId = placement.ApplicationId, PackageId = placement.PackageId, TicketId = placement.TicketId,
            Generation = placement.Generation, Outcome = outcome, ControlIntent = placement.ControlIntent, TargetTruth = placement.TargetTruth,
        });

    private static ExtensionRemoteTargetLifecycleResult Outcome(RemoteTargetPlacementRecord placement, string status)
        => new(true, status, Guest: El(GuestView(placement)), SideEffects: placement.SideEffects, Generation: placement.Generation,
            TicketId: placement.TicketId, TargetTruth: placement.TargetTruth, ControlIntent: placement.ControlIntent,
            BytesReceived: placement.BytesReceived, BytesTotal: placement.BytesTotal);

    private static ExtensionRemoteTargetLifecycleResult Fail(string code, string pointer, string message)
        => new(false, "blocked", code, pointer, message, El(new JsonObject { ["code"] = code, ["pointer"] = pointer }));

    /// <summary>What the guest sees: no machine ids, signature or ABI.</summary>
    private static JsonObject GuestView(RemoteTargetPlacementRecord item) => new()
    {
        ["ticketId"] = item.TicketId, ["generation"] = item.Generation, ["status"] = item.Status, ["packageId"] = item.PackageId,
        ["digest"] = item.Digest, ["version"] = item.Version, ["controlIntent"] = item.ControlIntent, ["targetTruth"] = item.TargetTruth,
        ["bytesReceived"] = item.BytesReceived, ["bytesTotal"] = item.BytesTotal, ["verified"] = item.Verified,
    };

    private static JsonElement Placements(ExtensionRemoteTargetStore store)
        => El(new JsonArray(store.Placements.Select(item => (JsonNode?)GuestView(item)).ToArray()));

    private static JsonElement AuditView(ExtensionRemoteTargetStore store)
        => El(new JsonArray(store.Audit.Select(item => (JsonNode?)new JsonObject
        {
            ["auditId"] = item.AuditId, ["at"] = item.At, ["command"] = item.Command, ["ticketId"] = item.TicketId,
            ["generation"] = item.Generation, ["outcome"] = item.Outcome, ["targetTruth"] = item.TargetTruth,
        }).ToArray()));

    private static JsonObject StoreView(ExtensionRemoteTargetStore store) => new()
    {
        ["seq"] = store.Seq,
        ["placements"] = store.Placements.Count,
        ["audit"] = store.Audit.Count,
        ["digest"] = "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Placements(store).GetRawText()))).ToLowerInvariant(),
    };

    private static string? Str(JsonElement document, string name)
        => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Fractional or out-of-range numbers read as missing.
    /// </summary>
    private static int? Int(JsonElement document, string name)
        => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    private static JsonElement El(JsonNode node) => JsonSerializer.SerializeToElement(node);
}
