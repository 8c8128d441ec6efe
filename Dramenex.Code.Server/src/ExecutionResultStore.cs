/*
 * Seals the output of one execution producer into content-addressed blob storage, and later reads
 * it back and verifies it. SealAsync checks the request against the producer record held by the
 * producer authority. It passes each artifact through the admission authority and sanitizes and
 * normalizes test reports with the registered adapters. It then writes every blob and a JSON
 * manifest, and persists a receipt that names the manifest digest. The resolve methods start from
 * a receipt, require it to equal the authority's stored receipt, rebuild the manifest from private
 * persisted records and fetch every referenced blob with size checks. Every rejection is an
 * ArgumentException that carries a short code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed class ExecutionResultStore
{
	/// <summary>
	/// Cap on the running byte total of one seal (64 × 1024 × 1024). The total counts each
	/// artifact's input and its admitted output, each report's raw and re-serialized bytes, and the
	/// normalized report. A seal can therefore hit the cap before this many bytes are actually
	/// stored.
	/// </summary>
	public const long MaximumTotalBlobBytes = 67108864;
	private readonly WorkflowVNextCodeArtifactStore _blobs;
	/// <summary>
	/// Source of the producer record (identity, status, invocation digest, current receipt), looked
	/// up by account and result id. It also persists the receipt at the end of a seal.
	/// </summary>
	private readonly IExecutionResultProducerAuthority _authority;
	private readonly IExecutionResultArtifactAdmissionAuthority _artifactAdmission;
	/// <summary>
	/// Adapters are matched to a report by exact ordinal format name. The constructor guarantees
	/// the names are non-null, safe tokens and unique.
	/// </summary>
	private readonly IExecutionTestReportAdapter[] _reportAdapters;
	/// <summary>
	/// Stamped on every artifact reference, manifest and receipt written here. Verification rejects
	/// any of them that carry a different value.
	/// </summary>
	private readonly string _storageIdentity;
	/// <summary>
	/// Shared by report re-serialization, manifest writing and manifest reading. Names are
	/// case-sensitive, so a persisted property name must match the record property exactly for it
	/// to be read back.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = false, MaxDepth = 64 };

	public ExecutionResultStore(
		WorkflowVNextCodeArtifactStore blobs,
		string storageIdentity,
		IExecutionResultProducerAuthority authority,
		IExecutionResultArtifactAdmissionAuthority artifactAdmission,
		IEnumerable<IExecutionTestReportAdapter>? reportAdapters = null)
	{
		// A null reportAdapters argument falls back to a single
		// NodeJsonExecutionTestReportAdapter. An explicitly empty sequence fails the length check
		// below instead.
		_blobs = blobs ?? throw new ArgumentNullException(nameof(blobs));
		_authority = authority ?? throw new ArgumentNullException(nameof(authority));
		_artifactAdmission = artifactAdmission ?? throw new ArgumentNullException(nameof(artifactAdmission));
		ExecutionResultManifestPolicy.ValidateStorageIdentity(storageIdentity);
		_storageIdentity = storageIdentity;
		_reportAdapters = (reportAdapters ?? [new NodeJsonExecutionTestReportAdapter()]).ToArray();
		if (_reportAdapters.Length == 0 ||
			_reportAdapters.Any(adapter => adapter is null || !ExecutionResultManifestPolicy.IsSafeToken(adapter.Format)) ||
			_reportAdapters.Select(adapter => adapter.Format).Distinct(StringComparer.Ordinal).Count() != _reportAdapters.Length)
			throw new ArgumentException("At least one uniquely named report adapter is required.", nameof(reportAdapters));
	}

	/// <summary>
	/// Every check, admission call and report parse happens before the first PutAsync, so a
	/// rejected request writes no blobs. Blobs are written first, then the manifest, and the
	/// receipt is persisted last. If a failure occurs partway through writing, the blobs already
	/// stored remain without a receipt from this call.
	/// </summary>
	public async Task<ExecutionResultReceipt> SealAsync(ExecutionResultSealRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		ExecutionNativeStartedIsolationEvidence? nativeIsolationEvidence = null;
		// The evidence is round-tripped through the canonical serializer, so the manifest holds
		// the canonical form. Any protocol error becomes native_isolation_evidence_invalid.
		if (request.NativeIsolationEvidence is not null)
			try { nativeIsolationEvidence = ExecutionNativeStartedIsolationEvidencePolicy.ParseCanonical(ExecutionNativeStartedIsolationEvidencePolicy.SerializeCanonical(request.NativeIsolationEvidence)); }
			catch (ExecutionNativeStartedIsolationProofProtocolException) { throw Invalid("native_isolation_evidence_invalid"); }
		var producer = ExecutionWorkIdentityPolicy.Require(request.ProducerIdentity);
		// The record is found by account and result id only. The next line then requires every
		// identity field to match the caller's producer.
		var authoritative = await _authority.ResolveAsync(producer.AccountId, producer.ResultId, cancellationToken).ConfigureAwait(false) ?? throw Invalid("producer_not_found");
		RequireSameIdentity(producer, authoritative.Identity);
		ValidateInvocationDigest(authoritative.InvocationDigest);
		ValidateProducerStatus(authoritative.Status);
		// A receipt already stored for this result must name the same result and attempt. Whether
		// a repeat seal is accepted is decided by the comparison of persisted receipts at the end.
		if (authoritative.Receipt is not null) RequireReceiptMatchesProducer(authoritative.Receipt, producer);
		var processOutcome = ExecutionResultManifestPolicy.ValidateProcessOutcome(request.ProcessOutcome, request.ProcessExitCode);
		// Only a producer the authority marks succeeded is tied to the process outcome. For other
		// terminal statuses any outcome that passes ValidateProcessOutcome is kept.
		if (authoritative.Status == "succeeded" && processOutcome != "succeeded") throw Invalid("successful_producer_process_mismatch");
		var prepared = new List<PreparedArtifact>();
		var rawReportPaths = new List<(string Format, string Path)>();
		// Shared across artifacts, reports and the generated normalized path, so no two blobs in
		// one manifest share a relative path.
		var paths = new HashSet<string>(StringComparer.Ordinal);
		long totalBlobBytes = 0;

		foreach (var input in request.Artifacts ?? [])
		{
			cancellationToken.ThrowIfCancellationRequested();
			ValidateArtifactInput(input, paths);
			// The input is counted here and the admitted content again below. For example, a 10
			// MiB input admitted unchanged adds 20 MiB to the total.
			totalBlobBytes = AddBytes(totalBlobBytes, input.Content.Length);
			// Snapshot of the input, so the digest, the size and the bytes sent for admission all
			// describe the same array.
			var inputBytes = input.Content.ToArray();
			var inputDigest = Digest(inputBytes);
			// A null decision is treated as the collector being unavailable, not as a rejection of
			// the content.
			var collectorDecision = await _artifactAdmission.AdmitAsync(new ExecutionResultArtifactAdmissionRequest(producer, input.Kind, input.RelativePath, input.MediaType, inputDigest, inputBytes.LongLength, inputBytes, input.CollectorReceiptId), cancellationToken).ConfigureAwait(false)
				?? throw Invalid("artifact_collector_unavailable");
			// The decision must echo the request. What gets stored is the admitted content, and
			// its own digest and length become the output side of the admission record.
			ValidateAdmissionDecision(collectorDecision, producer, input.RelativePath, inputDigest, inputBytes.Length, input.CollectorReceiptId);
			var content = collectorDecision.AdmittedContent.ToArray();
			totalBlobBytes = AddBytes(totalBlobBytes, content.Length);
			prepared.Add(new PreparedArtifact(input.Kind, input.RelativePath, input.MediaType, content, Admission(collectorDecision, Digest(content), content.Length)));
		}

		var extractedCases = new List<ExecutionTestCase>();
		foreach (var input in request.Reports ?? [])
		{
			cancellationToken.ThrowIfCancellationRequested();
			ValidateReportInput(input, paths);
			// Raw reports must be between 1 byte and 16 MiB.
			if (input.Content.Length == 0 || input.Content.Length > 16777216) throw Invalid("report_size_invalid");
			totalBlobBytes = AddBytes(totalBlobBytes, input.Content.Length);
			var adapter = _reportAdapters.SingleOrDefault(item => item.Format == input.Format) ?? throw Invalid("unsupported_report_format");
			JsonElement redacted;
			// The adapter never sees the caller's JSON, only the redacted copy, and the stored raw
			// report is that redacted copy too. Parse errors map to report_json_invalid. Coded
			// rejections from RedactTestReport are ArgumentExceptions and pass through unchanged.
			try { using var original = JsonDocument.Parse(input.Content, new JsonDocumentOptions { MaxDepth = 64 }); redacted = RedactTestReport(original.RootElement); }
			catch (JsonException) { throw Invalid("report_json_invalid"); }
			ExecutionStructuredTestReport normalized;
			// Any ArgumentException from the adapter or from report validation is recoded as
			// report_normalization_failed, including coded ones.
			try { normalized = adapter.Normalize(redacted); ExecutionResultManifestPolicy.ValidateStructuredReport(normalized, normalized.Status); }
			catch (ArgumentException) { throw Invalid("report_normalization_failed"); }
			var content = JsonSerializer.SerializeToUtf8Bytes(redacted, JsonOptions);
			totalBlobBytes = AddBytes(totalBlobBytes, content.Length);
			// The admission record is built here rather than by a collector. Its input digest
			// covers the original report bytes and its output digest covers the redacted bytes.
			prepared.Add(new PreparedArtifact("raw-test-report", input.RelativePath, "application/json", content, SanitizedAdmission(producer, input.RelativePath, input.Content.Span, content, input.CollectorReceiptId), RawReportFormat: input.Format));
			rawReportPaths.Add((input.Format, input.RelativePath));
			extractedCases.AddRange(normalized.Cases);
		}

		ExecutionStructuredTestReport? structured = null;
		// With no reports, the test status stays "not-run" and the manifest has no structured
		// tests.
		var testStatus = "not-run";
		if (rawReportPaths.Count > 0)
		{
			// Status comes from the cases of all reports combined, not from each report's own
			// status.
			structured = BuildStructuredReport(extractedCases);
			testStatus = structured.Status;
			// One report at "reports/a.json" yields "reports/a.json.normalized.json". Two or more
			// share the fixed path. Because the path joins the same duplicate set, a caller
			// artifact already using it fails the seal.
			var normalizedPath = rawReportPaths.Count == 1 ? rawReportPaths[0].Path + ".normalized.json" : "reports/normalized-tests.json";
			ExecutionResultManifestPolicy.ValidateRelativePath(normalizedPath);
			if (!paths.Add(normalizedPath)) throw Invalid("duplicate_artifact_path");
			// The normalized report's own reference cannot exist before it is stored, so it is
			// serialized without one. The reference is attached after upload in the loop below.
			var normalizedContent = JsonSerializer.SerializeToUtf8Bytes(structured with { NormalizedArtifact = null }, JsonOptions);
			totalBlobBytes = AddBytes(totalBlobBytes, normalizedContent.Length);
			// Input and output are the same bytes here, so both digests in this admission record
			// are equal.
			prepared.Add(new PreparedArtifact("normalized-test-report", normalizedPath, "application/json", normalizedContent, SanitizedAdmission(producer, normalizedPath, normalizedContent, normalizedContent), NormalizedReport: true));
		}
		if (totalBlobBytes > MaximumTotalBlobBytes) throw Invalid("result_blob_total_limit");

		var artifacts = new List<ExecutionResultArtifact>();
		var rawReports = new List<ExecutionRawReport>();
		// The blob store returns a bare hex digest, which is prefixed before use. The size
		// recorded is the local array length. Each item goes to exactly one place: raw reports,
		// the structured report's normalized reference, or the plain artifact list.
		foreach (var item in prepared)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var digestHex = await _blobs.PutAsync(producer.AccountId, item.Content, cancellationToken).ConfigureAwait(false);
			var referenceDigest = PrefixDigest(digestHex);
			var reference = new ExecutionResultArtifact(item.Kind, item.RelativePath, item.MediaType, item.Content.LongLength, referenceDigest, _storageIdentity, item.Admission);
			if (item.RawReportFormat is not null) rawReports.Add(new ExecutionRawReport(item.RawReportFormat, reference));
			else if (item.NormalizedReport) structured = structured! with { NormalizedArtifact = reference };
			else artifacts.Add(reference);
		}

		var manifest = new ExecutionResultManifest
		{
			ManifestVersion = "dramenex.execution-result.v1",
			Producer = producer,
			InvocationDigest = authoritative.InvocationDigest,
			ProducerStatus = authoritative.Status,
			ProcessOutcome = processOutcome,
			ProcessExitCode = request.ProcessExitCode,
			TestReportStatus = testStatus,
			StorageIdentity = _storageIdentity,
			FinalLogCursor = request.FinalLogCursor,
			Artifacts = artifacts,
			RawReports = rawReports,
			StructuredTests = structured,
			SealedAtUnixMilliseconds = request.SealedAtUnixMilliseconds,
			NativeIsolationEvidence = nativeIsolationEvidence
		};
		// Validated before serialization, so an invalid manifest is never written.
		ExecutionResultManifestPolicy.ValidateManifest(manifest, _storageIdentity);
		// Written through the persisted records, which turn identity snapshots into DTOs and
		// re-canonicalize the isolation evidence.
		var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(ToPersistedManifest(manifest), JsonOptions);
		// The same 1 byte to 32 MiB range that ValidateReceipt applies to ManifestSizeBytes, so
		// every receipt built here passes that check when resolved.
		if (manifestBytes.Length == 0 || manifestBytes.Length > 33554432) throw Invalid("manifest_size_invalid");
		var manifestDigestHex = await _blobs.PutAsync(producer.AccountId, manifestBytes, cancellationToken).ConfigureAwait(false);
		var receipt = new ExecutionResultReceipt(producer.AccountId, producer.ResultId, producer.AttemptId, PrefixDigest(manifestDigestHex), manifestBytes.LongLength, _storageIdentity);
		var persistedReceipt = await _authority.PersistReceiptAsync(producer, authoritative.Status, receipt, cancellationToken).ConfigureAwait(false);
		// The authority returns the receipt it actually holds. Anything that compares unequal to
		// the one built here fails the seal, and this method does not delete the blobs already
		// written.
		if (persistedReceipt != receipt) throw Invalid("persisted_receipt_mismatch");
		return receipt;
	}

	/// <summary>
	/// Returns null when the producer has no persisted receipt yet. Otherwise it verifies the
	/// stored receipt, which resolves the authority a second time inside ResolveVerifiedAsync.
	/// </summary>
	public async Task<ExecutionVerifiedResult?> ResolveCurrentVerifiedAsync(string accountId, ValidatedExecutionWorkIdentitySnapshot expectedProducerIdentity, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(expectedProducerIdentity);
		var producer = await _authority.ResolveAsync(accountId, expectedProducerIdentity.ResultId, cancellationToken).ConfigureAwait(false) ?? throw Invalid("producer_not_found");
		RequireSameIdentity(expectedProducerIdentity, producer.Identity);
		if (producer.Receipt is null) return null;
		return await ResolveVerifiedAsync(accountId, producer.Receipt, ToIdentityDto(expectedProducerIdentity), cancellationToken: cancellationToken).ConfigureAwait(false);
	}

	public async Task<ExecutionVerifiedResult> ResolveVerifiedAsync(string accountId, ExecutionResultReceipt receipt, ExecutionWorkIdentity expectedProducerIdentity, bool requireSuccessful = false, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(receipt);
		var expected = ExecutionWorkIdentityPolicy.Require(expectedProducerIdentity);
		// The receipt's shape, account and storage identity are checked before the authority
		// lookup, which uses the receipt's result id.
		ValidateReceipt(accountId, receipt);
		var authoritative = await _authority.ResolveAsync(accountId, receipt.ResultId, cancellationToken).ConfigureAwait(false) ?? throw Invalid("producer_not_found");
		RequireSameIdentity(expected, authoritative.Identity);
		return await ResolvePersistedVerifiedAsync(_blobs, _storageIdentity, authoritative, receipt, requireSuccessful, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Static so it can run with a given blob store and storage identity. The order of checks is:
	/// receipt shape, receipt equal to the authority's current one, manifest bytes and size,
	/// manifest contents against the authority, then each referenced blob.
	/// </summary>
	internal static async Task<ExecutionVerifiedResult> ResolvePersistedVerifiedAsync(
		WorkflowVNextCodeArtifactStore blobs,
		string storageIdentity,
		AuthoritativeExecutionProducer authoritative,
		ExecutionResultReceipt receipt,
		bool requireSuccessful = false,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(blobs); ArgumentNullException.ThrowIfNull(authoritative); ArgumentNullException.ThrowIfNull(receipt);
		ExecutionResultManifestPolicy.ValidateStorageIdentity(storageIdentity);
		ValidateReceipt(authoritative.Identity.AccountId, receipt, storageIdentity); ValidateInvocationDigest(authoritative.InvocationDigest); ValidateProducerStatus(authoritative.Status);
		RequireReceiptMatchesProducer(receipt, authoritative.Identity);
		// A well-formed receipt is still refused unless it equals the one the authority currently
		// stores for this result.
		if (authoritative.Receipt != receipt) throw Invalid("result_receipt_not_authoritative");
		var accountId = authoritative.Identity.AccountId;
		var manifestBytes = await ResolveDigestAsync(blobs, accountId, receipt.ManifestDigest, cancellationToken).ConfigureAwait(false);
		if (manifestBytes.LongLength != receipt.ManifestSizeBytes) throw Invalid("manifest_size_mismatch");
		ExecutionResultManifest manifest;
		try
		{
			// A JSON null becomes manifest_missing. Malformed JSON and identity validation
			// failures are recoded separately below.
			var persisted = JsonSerializer.Deserialize<PersistedExecutionResultManifest>(manifestBytes, JsonOptions) ?? throw Invalid("manifest_missing");
			manifest = FromPersistedManifest(persisted);
		}
		catch (JsonException) { throw Invalid("manifest_invalid"); }
		catch (ExecutionIdentityValidationException) { throw Invalid("manifest_identity_invalid"); }
		ExecutionResultManifestPolicy.ValidateManifest(manifest, storageIdentity);
		RequireSameIdentity(authoritative.Identity, manifest.Producer);
		// Status and invocation digest are compared ordinally against the authority, so a manifest
		// cannot claim a status other than the recorded one.
		if (!string.Equals(manifest.ProducerStatus, authoritative.Status, StringComparison.Ordinal)) throw Invalid("producer_status_mismatch");
		if (!string.Equals(manifest.InvocationDigest, authoritative.InvocationDigest, StringComparison.Ordinal)) throw Invalid("invocation_digest_mismatch");
		// Test statuses "not-run", "passed" and "skipped" are accepted. For example, a succeeded
		// producer with no reports has "not-run" and passes.
		if (requireSuccessful && (authoritative.Status != "succeeded" || manifest.ProcessOutcome != "succeeded" || manifest.TestReportStatus is "failed" or "unknown" or "invalid")) throw Invalid("result_not_successful");
		// Verified artifacts follow this order: plain artifacts, then raw reports, then the
		// normalized report if present.
		var references = manifest.Artifacts.Concat(manifest.RawReports.Select(report => report.Artifact)).Concat(manifest.StructuredTests?.NormalizedArtifact is not null ? [manifest.StructuredTests.NormalizedArtifact] : []).ToArray();
		var verified = new List<ExecutionVerifiedArtifact>(references.Length);
		foreach (var reference in references)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!string.Equals(reference.StorageIdentity, storageIdentity, StringComparison.Ordinal)) throw Invalid("artifact_storage_identity_mismatch");
			var content = await ResolveDigestAsync(blobs, accountId, reference.Digest, cancellationToken).ConfigureAwait(false);
			// The blob store resolves by digest, and the length is additionally checked against
			// the size recorded in the manifest.
			if (content.LongLength != reference.SizeBytes) throw Invalid("artifact_size_mismatch");
			verified.Add(new ExecutionVerifiedArtifact(reference, content));
		}
		return new ExecutionVerifiedResult(manifest, receipt, verified);
	}

	/// <summary>
	/// Resolves a receipt as the input for a dependent step. It always requires a successful
	/// result, and it compares the dependency's producer identity from ValidateDependency with the
	/// manifest producer.
	/// </summary>
	public async Task<ExecutionVerifiedResult> ResolveDependencyAsync(ExecutionDependencyBinding binding, ExecutionResultReceipt receipt, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(binding); ArgumentNullException.ThrowIfNull(receipt);
		var expectedProducer = ExecutionWorkIdentityPolicy.Require(binding.ProducerIdentity);
		ValidateReceipt(binding.AccountId, receipt);
		// Rejects a receipt for a different result before any authority lookup.
		if (receipt.ResultId != expectedProducer.ResultId) throw Invalid("result_id_mismatch");
		var authoritative = await _authority.ResolveAsync(binding.AccountId, receipt.ResultId, cancellationToken).ConfigureAwait(false) ?? throw Invalid("producer_not_found");
		var dependency = ExecutionWorkIdentityPolicy.ValidateDependency(binding, authoritative.Identity, authoritative.Status);
		RequireReceiptMatchesProducer(receipt, authoritative.Identity);
		// These checks also run inside the verification call below. Here they reject a mismatch
		// before any blob is read.
		if (authoritative.Receipt != receipt) throw Invalid("result_receipt_not_authoritative");
		var verified = await ResolveVerifiedAsync(binding.AccountId, receipt, binding.ProducerIdentity, requireSuccessful: true, cancellationToken).ConfigureAwait(false);
		if (!SameIdentity(dependency.ProducerIdentity, verified.Manifest.Producer)) throw Invalid("producer_identity_mismatch");
		return verified;
	}

	/// <summary>
	/// The decision must echo the attempt, identity, path, input digest, size and receipt id it was
	/// asked about. It must also name the collector with safe tokens, use one of three dispositions
	/// and admit 1 byte to 32 MiB. Every failure shares one code.
	/// </summary>
	private static void ValidateAdmissionDecision(ExecutionResultArtifactAdmissionDecision decision, ValidatedExecutionWorkIdentitySnapshot producer, string path, string inputDigest, long inputSize, string? collectorReceiptId)
	{
		bool invalid = !string.Equals(decision.ProducerAttemptId, producer.AttemptId, StringComparison.Ordinal)
			|| !SameIdentity(decision.Producer, producer)
			|| !string.Equals(decision.RelativePath, path, StringComparison.Ordinal)
			|| !string.Equals(decision.InputDigest, inputDigest, StringComparison.Ordinal)
			|| decision.InputSizeBytes != inputSize
			|| !string.Equals(decision.CollectorReceiptId, collectorReceiptId, StringComparison.Ordinal)
			|| (collectorReceiptId is not null && (collectorReceiptId.Length > 128 || !ExecutionResultManifestPolicy.IsSafeToken(collectorReceiptId)))
			|| !ExecutionResultManifestPolicy.IsSafeToken(decision.CollectorId)
			|| !ExecutionResultManifestPolicy.IsSafeToken(decision.CollectorVersion)
			|| decision.Disposition is not ("clean" or "redacted" or "unscanned_no_declared_secret_inputs")
			|| decision.AdmittedContent.Length is <= 0 or > 33554432;
		if (invalid) throw Invalid("artifact_collector_admission_invalid");
	}

	/// <summary>
	/// Keeps the collector's fields but takes the output digest and size computed here from the
	/// admitted bytes.
	/// </summary>
	private static ExecutionArtifactContentAdmission Admission(ExecutionResultArtifactAdmissionDecision decision, string outputDigest, long outputSize)
		=> new(decision.CollectorId, decision.CollectorVersion, decision.Producer, decision.ProducerAttemptId, decision.RelativePath, decision.InputDigest, decision.InputSizeBytes, outputDigest, outputSize, decision.Disposition, decision.CollectorReceiptId);

	/// <summary>
	/// Record for reports rewritten in this class, with a fixed collector name and version and the
	/// disposition "sanitized".
	/// </summary>
	private static ExecutionArtifactContentAdmission SanitizedAdmission(ValidatedExecutionWorkIdentitySnapshot producer, string path, ReadOnlySpan<byte> input, ReadOnlySpan<byte> output, string? collectorReceiptId = null)
		=> new("dramenex.node-report-sanitizer", "v1", producer, producer.AttemptId, path, Digest(input), input.Length, Digest(output), output.Length, "sanitized", collectorReceiptId);

	/// <summary>
	/// Always produces the "sha256:" prefix followed by 64 lowercase hex characters.
	/// </summary>
	private static string Digest(ReadOnlySpan<byte> content)
		=> "sha256:" + Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

	/// <summary>
	/// Digests are stored prefixed, but the blob store is addressed by bare hex, so the prefix is
	/// checked and then stripped.
	/// </summary>
	private static async Task<byte[]> ResolveDigestAsync(WorkflowVNextCodeArtifactStore blobs, string accountId, string digest, CancellationToken cancellationToken)
	{
		if (!ExecutionWorkIdentityPolicy.IsDigest(digest)) throw Invalid("artifact_digest_invalid");
		return await blobs.ResolveVerifiedAsync(accountId, digest["sha256:".Length..], cancellationToken).ConfigureAwait(false);
	}

	private void ValidateReceipt(string accountId, ExecutionResultReceipt receipt)
		=> ValidateReceipt(accountId, receipt, _storageIdentity);

	/// <summary>
	/// The account must match ordinally, and the size must lie in the same range the seal enforces
	/// for manifests.
	/// </summary>
	private static void ValidateReceipt(string accountId, ExecutionResultReceipt receipt, string storageIdentity)
	{
		if (!string.Equals(accountId, receipt.AccountId, StringComparison.Ordinal) || !ExecutionResultManifestPolicy.IsSafeToken(receipt.AccountId) ||
			!ExecutionResultManifestPolicy.IsSafeToken(receipt.ResultId) || !ExecutionResultManifestPolicy.IsSafeToken(receipt.ProducerAttemptId) ||
			!ExecutionWorkIdentityPolicy.IsDigest(receipt.ManifestDigest) || receipt.ManifestSizeBytes is <= 0 or > 33554432 ||
			!string.Equals(receipt.StorageIdentity, storageIdentity, StringComparison.Ordinal)) throw Invalid("result_receipt_invalid");
	}

	private static void ValidateProducerStatus(string status)
	{
		// Only these six terminal statuses can be sealed or verified. Any other value is rejected.
		if (status is not ("succeeded" or "failed" or "cancelled" or "timed-out" or "denied" or "outcome-unknown")) throw Invalid("producer_not_terminal");
	}

	private static void ValidateInvocationDigest(string digest)
	{
		if (!ExecutionWorkIdentityPolicy.IsDigest(digest)) throw Invalid("invocation_digest_invalid");
	}

	/// <summary>
	/// Compares only the result and attempt ids. The account and storage identity are covered by
	/// ValidateReceipt.
	/// </summary>
	private static void RequireReceiptMatchesProducer(ExecutionResultReceipt receipt, ValidatedExecutionWorkIdentitySnapshot producer)
	{
		if (!string.Equals(receipt.ResultId, producer.ResultId, StringComparison.Ordinal) ||
			!string.Equals(receipt.ProducerAttemptId, producer.AttemptId, StringComparison.Ordinal)) throw Invalid("result_receipt_producer_mismatch");
	}

	private static void ValidateArtifactInput(ExecutionResultArtifactInput? input, HashSet<string> paths)
	{
		ArgumentNullException.ThrowIfNull(input);
		ExecutionResultManifestPolicy.ValidateRelativePath(input.RelativePath);
		// The path enters the shared set before the remaining checks, so a later duplicate is
		// reported even if this input fails afterward.
		if (!paths.Add(input.RelativePath)) throw Invalid("duplicate_artifact_path");
		if (!ExecutionResultManifestPolicy.IsSafeToken(input.Kind) ||
			(input.CollectorReceiptId is not null && (input.CollectorReceiptId.Length > 128 || !ExecutionResultManifestPolicy.IsSafeToken(input.CollectorReceiptId))) ||
			input.MediaType.Length is 0 or > 128 || input.MediaType.Any(char.IsControl) ||
			input.Content.Length is <= 0 or > 33554432) throw Invalid("artifact_input_invalid");
	}

	/// <summary>
	/// Report size is checked by the caller after this returns.
	/// </summary>
	private static void ValidateReportInput(ExecutionRawTestReportInput? input, HashSet<string> paths)
	{
		ArgumentNullException.ThrowIfNull(input);
		ExecutionResultManifestPolicy.ValidateRelativePath(input.RelativePath);
		if (!paths.Add(input.RelativePath)) throw Invalid("duplicate_artifact_path");
		if (!ExecutionResultManifestPolicy.IsSafeToken(input.Format)) throw Invalid("report_format_invalid");
		if (input.CollectorReceiptId is not null && (input.CollectorReceiptId.Length > 128 || !ExecutionResultManifestPolicy.IsSafeToken(input.CollectorReceiptId))) throw Invalid("report_receipt_id_invalid");
	}

	/// <summary>
	/// Written as current &gt; max − added so the sum is never computed when it would exceed the
	/// cap. For example, 60 MiB plus 5 MiB throws because 60 &gt; 59, while landing exactly on the
	/// cap is allowed.
	/// </summary>
	private static long AddBytes(long current, long added)
	{
		if (added < 0 || current > MaximumTotalBlobBytes - added) throw Invalid("result_blob_total_limit");
		return current + added;
	}

	/// <summary>
	/// Rewrites the report into a new JSON buffer with a budget of 100000 nodes. The output is
	/// capped at 16 MiB and reparsed. Clone keeps the returned element valid after the document is
	/// disposed.
	/// </summary>
	internal static JsonElement RedactTestReport(JsonElement report)
	{
		if (report.ValueKind != JsonValueKind.Object) throw Invalid("report_root_invalid");
		using var stream = new MemoryStream();
		// The writer is disposed, and so flushed, before stream.Length is read. Otherwise buffered
		// output would be missing from the size check.
		using (var writer = new Utf8JsonWriter(stream))
		{
			const int maximumNodes = 100000;
			var remainingNodes = maximumNodes;
			WriteReportValue(report, writer, 0, ref remainingNodes, root: true);
		}
		if (stream.Length > 16777216) throw Invalid("report_redacted_size_invalid");
		using var document = JsonDocument.Parse(stream.ToArray(), new JsonDocumentOptions { MaxDepth = 64 });
		return document.RootElement.Clone();
	}

	/// <summary>
	/// Each call uses one node of the budget, and nesting beyond 32 is rejected. The root object
	/// allows four keys and test-case objects allow six. Other objects accept any names but
	/// silently drop secret-looking fields, and string values that contain a secret become
	/// "[redacted]".
	/// </summary>
	private static void WriteReportValue(JsonElement value, Utf8JsonWriter writer, int depth, ref int remainingNodes, bool root = false, bool testCase = false)
	{
		if (--remainingNodes < 0 || depth > 32) throw Invalid("report_complexity_limit");
		switch (value.ValueKind)
		{
			case JsonValueKind.Object:
				var allowed = root ? new HashSet<string>(["schemaVersion", "status", "normalized", "tests"], StringComparer.Ordinal)
					: testCase ? new HashSet<string>(["name", "status", "durationMilliseconds", "failureMessage", "failureCode", "diagnostics"], StringComparer.Ordinal)
					: null;
				var objectFieldCount = value.EnumerateObject().Count();
				// Checked before writing. An allow-listed object cannot have more fields than its
				// list, and any object is limited to 256.
				if (objectFieldCount > 256 || (allowed is not null && objectFieldCount > allowed.Count)) throw Invalid("report_field_count_limit");
				writer.WriteStartObject();
				var names = new HashSet<string>(StringComparer.Ordinal);
				foreach (var property in value.EnumerateObject())
				{
					if (!names.Add(property.Name)) throw Invalid("report_duplicate_field");
					if (property.Name.Length is <= 0 or > 128 || property.Name.Any(char.IsControl)) throw Invalid("report_field_name_invalid");
					if (allowed is not null && !allowed.Contains(property.Name)) throw Invalid("report_field_unsupported");
					// Only free-form objects drop fields. In root and test-case objects an unknown
					// name fails the whole report instead.
					if (allowed is null && IsSecretReportField(property.Name)) continue;
					writer.WritePropertyName(property.Name);
					// For root properties the flag is false, because root is true. An object
					// inside a depth-1 object gets test-case rules only when it is the value of a
					// "tests" property.
					WriteReportValue(property.Value, writer, depth + 1, ref remainingNodes, testCase: !root && depth == 1 && property.Name == "tests");
				}
				writer.WriteEndObject();
				break;
			case JsonValueKind.Array:
				if (value.GetArrayLength() > 20000) throw Invalid("report_array_limit");
				writer.WriteStartArray();
				// Objects directly inside an array at depth 1, such as root "tests": [{...}], are
				// checked as test cases. Objects in deeper arrays are treated as free-form.
				foreach (var item in value.EnumerateArray()) WriteReportValue(item, writer, depth + 1, ref remainingNodes, testCase: depth == 1 && item.ValueKind == JsonValueKind.Object);
				writer.WriteEndArray();
				break;
			case JsonValueKind.String:
				var text = value.GetString() ?? string.Empty;
				if (text.Length > 16384) throw Invalid("report_text_limit");
				writer.WriteStringValue(WorkflowVNextLogs.ContainsSecret(text) ? "[redacted]" : text);
				break;
			// The number's original text is written as it is, not re-formatted.
			case JsonValueKind.Number: value.WriteTo(writer); break;
			case JsonValueKind.True: writer.WriteBooleanValue(true); break;
			case JsonValueKind.False: writer.WriteBooleanValue(false); break;
			case JsonValueKind.Null: writer.WriteNullValue(); break;
			default: throw Invalid("report_value_invalid");
		}
	}

	private static bool IsSecretReportField(string name)
	{
		if (WorkflowVNextLogs.ContainsSecret(name)) return true;
		// Non-alphanumerics are removed and the rest is lowercased before matching. For example,
		// "API_Key" becomes "apikey" and "x-auth-token" contains "token".
		var normalized = new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
		return normalized.Contains("secret", StringComparison.Ordinal) || normalized.Contains("token", StringComparison.Ordinal) ||
			normalized.Contains("password", StringComparison.Ordinal) || normalized.Contains("credential", StringComparison.Ordinal) ||
			normalized.Contains("authorization", StringComparison.Ordinal) || normalized.Contains("cookie", StringComparison.Ordinal) ||
			normalized.Contains("apikey", StringComparison.Ordinal) || normalized.Contains("privatekey", StringComparison.Ordinal);
	}

	private static ExecutionStructuredTestReport BuildStructuredReport(IReadOnlyList<ExecutionTestCase> cases)
	{
		var passed = cases.Count(item => item.Status == "passed");
		var failed = cases.Count(item => item.Status == "failed");
		var skipped = cases.Count(item => item.Status == "skipped");
		var unknown = cases.Count(item => item.Status == "unknown");
		// Precedence: no cases gives unknown, then any failed, then any unknown, then all skipped,
		// else passed. For example, 3 passed and 1 skipped gives passed. Statuses outside the four
		// names count only toward the total.
		var status = cases.Count == 0 ? "unknown" : failed > 0 ? "failed" : unknown > 0 ? "unknown" : skipped == cases.Count ? "skipped" : "passed";
		return new ExecutionStructuredTestReport("dramenex.test-report.v1", status, cases.Count, passed, failed, skipped, unknown, cases.ToArray(), null);
	}

	private static string PrefixDigest(string digest) => "sha256:" + digest;

	private static void RequireSameIdentity(ValidatedExecutionWorkIdentitySnapshot expected, ValidatedExecutionWorkIdentitySnapshot actual)
	{
		if (!SameIdentity(expected, actual)) throw Invalid("producer_identity_mismatch");
	}

	/// <summary>
	/// Every listed identity field must be equal. Strings are compared ordinally by ==.
	/// </summary>
	private static bool SameIdentity(ValidatedExecutionWorkIdentitySnapshot left, ValidatedExecutionWorkIdentitySnapshot right)
		=> left.ContractVersion == right.ContractVersion && left.AccountId == right.AccountId && left.WorkId == right.WorkId &&
		left.SourceClosureDigest == right.SourceClosureDigest && left.RecipeId == right.RecipeId && left.RecipeVersion == right.RecipeVersion &&
		left.RecipeDigest == right.RecipeDigest && left.GraphInterfaceId == right.GraphInterfaceId && left.GraphInterfaceVersion == right.GraphInterfaceVersion &&
		left.GraphInterfaceDigest == right.GraphInterfaceDigest && left.ParameterDigest == right.ParameterDigest && left.EnvironmentDigest == right.EnvironmentDigest &&
		left.WorkerTargetId == right.WorkerTargetId && left.WorkerMachineId == right.WorkerMachineId && left.ToolchainId == right.ToolchainId && left.ToolchainDigest == right.ToolchainDigest &&
		left.JobId == right.JobId && left.StageId == right.StageId && left.AttemptId == right.AttemptId && left.AttemptNumber == right.AttemptNumber && left.PreviousAttemptId == right.PreviousAttemptId &&
		left.RunId == right.RunId && left.NodeId == right.NodeId && left.OperationKey == right.OperationKey && left.ResultId == right.ResultId;

	/// <summary>
	/// The JSON shape of a stored manifest. With case-sensitive names, renaming a property here
	/// changes what existing manifests deserialize to.
	/// </summary>
	private sealed record PersistedExecutionResultManifest(
		string ManifestVersion, ExecutionWorkIdentity Producer, string InvocationDigest, string ProducerStatus,
		string ProcessOutcome, int? ProcessExitCode, string TestReportStatus, string StorageIdentity, string FinalLogCursor,
		IReadOnlyList<PersistedExecutionResultArtifact> Artifacts, IReadOnlyList<PersistedExecutionRawReport> RawReports,
		PersistedExecutionStructuredTests? StructuredTests, long SealedAtUnixMilliseconds,
		ExecutionNativeStartedIsolationEvidence? NativeIsolationEvidence = null);

	private sealed record PersistedExecutionResultArtifact(
		string Kind, string RelativePath, string MediaType, long SizeBytes, string Digest, string StorageIdentity,
		PersistedExecutionArtifactContentAdmission? Admission);

	private sealed record PersistedExecutionArtifactContentAdmission(
		string CollectorId, string CollectorVersion, ExecutionWorkIdentity Producer, string ProducerAttemptId,
		string RelativePath, string InputDigest, long InputSizeBytes, string OutputDigest, long OutputSizeBytes,
		string Disposition, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CollectorReceiptId = null);

	private sealed record PersistedExecutionRawReport(string Format, PersistedExecutionResultArtifact Artifact);

	private sealed record PersistedExecutionStructuredTests(
		string SchemaVersion, string Status, int Total, int Passed, int Failed, int Skipped, int Unknown,
		IReadOnlyList<ExecutionTestCase> Cases, PersistedExecutionResultArtifact? NormalizedArtifact);

	/// <summary>
	/// Holds one blob between validation and upload. RawReportFormat marks a raw report,
	/// NormalizedReport marks the normalized report, and neither marks a plain artifact.
	/// </summary>
	private sealed record PreparedArtifact(
		string Kind, string RelativePath, string MediaType, byte[] Content,
		ExecutionArtifactContentAdmission Admission, string? RawReportFormat = null, bool NormalizedReport = false);

	private static PersistedExecutionResultManifest ToPersistedManifest(ExecutionResultManifest manifest) => new(
		manifest.ManifestVersion, ToIdentityDto(manifest.Producer), manifest.InvocationDigest, manifest.ProducerStatus,
		manifest.ProcessOutcome, manifest.ProcessExitCode, manifest.TestReportStatus, manifest.StorageIdentity, manifest.FinalLogCursor,
		manifest.Artifacts.Select(ToPersistedArtifact).ToArray(),
		manifest.RawReports.Select(report => new PersistedExecutionRawReport(report.Format, ToPersistedArtifact(report.Artifact))).ToArray(),
		ToPersistedStructuredTests(manifest.StructuredTests), manifest.SealedAtUnixMilliseconds,
		manifest.NativeIsolationEvidence is null ? null : ExecutionNativeStartedIsolationEvidencePolicy.ParseCanonical(ExecutionNativeStartedIsolationEvidencePolicy.SerializeCanonical(manifest.NativeIsolationEvidence)));

	/// <summary>
	/// Identities pass through Require again on read, so a stored manifest with an invalid producer
	/// fails during rebuilding.
	/// </summary>
	private static ExecutionResultManifest FromPersistedManifest(PersistedExecutionResultManifest persisted) => new()
	{
		ManifestVersion = persisted.ManifestVersion,
		Producer = ExecutionWorkIdentityPolicy.Require(persisted.Producer),
		InvocationDigest = persisted.InvocationDigest,
		ProducerStatus = persisted.ProducerStatus,
		ProcessOutcome = persisted.ProcessOutcome,
		ProcessExitCode = persisted.ProcessExitCode,
		TestReportStatus = persisted.TestReportStatus,
		StorageIdentity = persisted.StorageIdentity,
		FinalLogCursor = persisted.FinalLogCursor,
		Artifacts = persisted.Artifacts.Select(FromPersistedArtifact).ToArray(),
		RawReports = persisted.RawReports.Select(report => new ExecutionRawReport(report.Format, FromPersistedArtifact(report.Artifact))).ToArray(),
		StructuredTests = FromPersistedStructuredTests(persisted.StructuredTests),
		SealedAtUnixMilliseconds = persisted.SealedAtUnixMilliseconds,
		NativeIsolationEvidence = persisted.NativeIsolationEvidence is null ? null : ExecutionNativeStartedIsolationEvidencePolicy.ParseCanonical(ExecutionNativeStartedIsolationEvidencePolicy.SerializeCanonical(persisted.NativeIsolationEvidence))
	};

	private static PersistedExecutionResultArtifact ToPersistedArtifact(ExecutionResultArtifact artifact) => new(
		artifact.Kind, artifact.RelativePath, artifact.MediaType, artifact.SizeBytes, artifact.Digest, artifact.StorageIdentity,
		artifact.Admission is null ? null : new PersistedExecutionArtifactContentAdmission(
			artifact.Admission.CollectorId, artifact.Admission.CollectorVersion, ToIdentityDto(artifact.Admission.Producer),
			artifact.Admission.ProducerAttemptId, artifact.Admission.RelativePath, artifact.Admission.InputDigest,
			artifact.Admission.InputSizeBytes, artifact.Admission.OutputDigest, artifact.Admission.OutputSizeBytes,
			artifact.Admission.Disposition, artifact.Admission.CollectorReceiptId));

	private static ExecutionResultArtifact FromPersistedArtifact(PersistedExecutionResultArtifact artifact) => new(
		artifact.Kind, artifact.RelativePath, artifact.MediaType, artifact.SizeBytes, artifact.Digest, artifact.StorageIdentity,
		artifact.Admission is null ? null : new ExecutionArtifactContentAdmission(
			artifact.Admission.CollectorId, artifact.Admission.CollectorVersion, ExecutionWorkIdentityPolicy.Require(artifact.Admission.Producer),
			artifact.Admission.ProducerAttemptId, artifact.Admission.RelativePath, artifact.Admission.InputDigest,
			artifact.Admission.InputSizeBytes, artifact.Admission.OutputDigest, artifact.Admission.OutputSizeBytes,
			artifact.Admission.Disposition, artifact.Admission.CollectorReceiptId));

	private static PersistedExecutionStructuredTests? ToPersistedStructuredTests(ExecutionStructuredTestReport? report) => report is null ? null : new(
		report.SchemaVersion, report.Status, report.Total, report.Passed, report.Failed, report.Skipped, report.Unknown,
		report.Cases, report.NormalizedArtifact is null ? null : ToPersistedArtifact(report.NormalizedArtifact));

	private static ExecutionStructuredTestReport? FromPersistedStructuredTests(PersistedExecutionStructuredTests? report) => report is null ? null : new(
		report.SchemaVersion, report.Status, report.Total, report.Passed, report.Failed, report.Skipped, report.Unknown,
		report.Cases, report.NormalizedArtifact is null ? null : FromPersistedArtifact(report.NormalizedArtifact));

	private static ExecutionWorkIdentity ToIdentityDto(ValidatedExecutionWorkIdentitySnapshot identity) => new()
	{
		ContractVersion = identity.ContractVersion, AccountId = identity.AccountId, WorkId = identity.WorkId,
		SourceClosureDigest = identity.SourceClosureDigest, RecipeId = identity.RecipeId, RecipeVersion = identity.RecipeVersion,
		RecipeDigest = identity.RecipeDigest, GraphInterfaceId = identity.GraphInterfaceId, GraphInterfaceVersion = identity.GraphInterfaceVersion,
		GraphInterfaceDigest = identity.GraphInterfaceDigest, ParameterDigest = identity.ParameterDigest, EnvironmentDigest = identity.EnvironmentDigest,
		WorkerTargetId = identity.WorkerTargetId, WorkerMachineId = identity.WorkerMachineId, ToolchainId = identity.ToolchainId, ToolchainDigest = identity.ToolchainDigest,
		JobId = identity.JobId, StageId = identity.StageId, AttemptId = identity.AttemptId, AttemptNumber = identity.AttemptNumber, PreviousAttemptId = identity.PreviousAttemptId,
		RunId = identity.RunId, NodeId = identity.NodeId, OperationKey = identity.OperationKey, ResultId = identity.ResultId
	};

	/// <summary>
	/// The code is both the message suffix and ParamName, so callers can read it from ParamName.
	/// </summary>
	private static ArgumentException Invalid(string code) => new($"Execution result rejected: {code}", code);
}
