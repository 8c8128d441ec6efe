namespace Dramenex.Daemon.Diagnostics;

/// <summary>Raw evidence inputs for the machine readiness summary.</summary>
public sealed record MachineEvidenceInputs
{
	/// <summary>Whether the local daemon is reachable.</summary>
	public bool DaemonReachable { get; init; }

	/// <summary>Whether the daemon is authenticated.</summary>
	public bool Authenticated { get; init; }

	/// <summary>Whether a Machine id has been allocated to this daemon.</summary>
	public bool MachineRegistered { get; init; }

	/// <summary>Whether the server confirmed the Machine id. Null when not known.</summary>
	public bool? MachineIdConfirmedByServer { get; init; }

	/// <summary>Whether the server is reachable. Null when not known.</summary>
	public bool? ServerReachable { get; init; }

	/// <summary>Whether machine capabilities are available. Null when not known.</summary>
	public bool? CapabilitiesAvailable { get; init; }
}

/// <summary>The machine readiness summary built from <see cref="MachineEvidenceInputs"/>.</summary>
public sealed record MachineEvidence(
	bool Ready,
	string Status,
	bool DaemonRunning,
	bool AccountLinked,
	bool MachineRegistered,
	bool CapabilitiesReady,
	bool? ServerReachable,
	IReadOnlyList<string> Notes);

/// <summary>
/// Builds machine evidence from raw inputs, classifying them into a single <see cref="MachineEvidenceStatus"/>.
/// </summary>
public static class MachineEvidenceBuilder
{
	public static MachineEvidence Build(MachineEvidenceInputs input)
	{
		ArgumentNullException.ThrowIfNull(input);

		var status = Classify(input);
		var ready = status is MachineEvidenceStatus.Ready;
		var notes = new List<string>();
		// Server confirmation never changes the status; an explicit false only adds this note, and
		// null adds nothing.
		if (input.MachineRegistered && input.MachineIdConfirmedByServer == false)
		{
			notes.Add("Machine id is allocated but not yet confirmed by the server.");
		}

		return new MachineEvidence(
			ready,
			status.ToString(),
			input.DaemonReachable,
			input.Authenticated,
			input.MachineRegistered,
			input.CapabilitiesAvailable ?? false,
			input.ServerReachable,
			notes);
	}

	/// <summary>
	/// The first failing check wins, so order sets priority. An offline, unauthenticated daemon
	/// reports DaemonOffline, and an unregistered machine with an unreachable server reports
	/// ServerUnreachable.
	/// </summary>
	private static MachineEvidenceStatus Classify(MachineEvidenceInputs input)
	{
		if (!input.DaemonReachable)
		{
			return MachineEvidenceStatus.DaemonOffline;
		}

		if (!input.Authenticated)
		{
			return MachineEvidenceStatus.Unauthenticated;
		}

		// Only an explicit false blocks readiness; null (unknown) falls through toward Ready.
		if (input.ServerReachable == false)
		{
			return MachineEvidenceStatus.ServerUnreachable;
		}

		if (!input.MachineRegistered)
		{
			return MachineEvidenceStatus.NotRegistered;
		}

		if (input.CapabilitiesAvailable == false)
		{
			return MachineEvidenceStatus.CapabilitiesUnavailable;
		}

		return MachineEvidenceStatus.Ready;
	}
}
