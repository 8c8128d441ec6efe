using System.Collections.Generic;

namespace Dramenex.Wire {

// @tags: SessionEvent
/// <summary>
/// The Session is created.
/// </summary>
public sealed record SessionStartEvent(
	// @tags: SessionStartEvent
	/// <summary>
	/// The name of the session.
	/// </summary>
	string? Title = default!
) : SessionEvent;

// @tags: SessionEvent
/// <summary>
/// The Session is stopped.
/// </summary>
public sealed record SessionStopEvent() : SessionEvent;

// @tags: SessionEvent
/// <summary>
/// A turn of the session is started.
/// </summary>
public sealed record SessionTurnStartEvent(
	// @tags: SessionTurnStartEvent
	/// <summary>
	/// Message that triggered this turn or null.
	/// </summary>
	string? SourceMessageId = default,
	
	// @tags: SessionTurnStartEvent
	/// <summary>
	/// If the session accepted a pending message.
	/// </summary>
	string? AcceptedMessageId = default,

	// @tags: SessionTurnStartEvent
	/// <summary>
	/// Unique work ID.
	/// </summary>
	string? WorkItemId = null ) : SessionEvent;

// @tags: SessionEvent
/// <summary>
/// A Session turn end event marks the end of one turn.
/// </summary>
public sealed record SessionTurnEndEvent( 
	// @tags: SessionTurnEndEvent
	/// <summary>How the turn ended.</summary>
	SessionTurnEndStatus Status
) : SessionEvent;

// @tags: SessionEvent
/// <summary>
/// Emitted for each tool call. Resolved by SessionToolCallEndEvent.
/// </summary>
public sealed record SessionToolCallStartEvent(
  // @tags: SessionToolCallStartEvent
  /// <summary>
  /// Unique for these parameters.
  /// </summary>
  string Call,

  // @tags: SessionToolCallStartEvent
  /// <summary>
  /// Name of the tool.
  /// </summary>
  string Name,
  
  // @tags: SessionToolCallStartEvent
  /// <summary>
  /// AI generated title.
  /// </summary>
  string? Title,
  
  // @tags: SessionToolCallStartEvent
  /// <summary>
  /// AI generated description.
  /// </summary>
  string? Description,

  // @tags: SessionToolCallStartEvent
  /// <summary>
  /// Tool arguments.
  /// </summary>
  IReadOnlyDictionary<string, object?> Args,

  // @tags: SessionToolCallStartEvent
  /// <summary>
  /// Time at which the call expires, or null.
  /// </summary>
  long? ExpiresAt = null

) : SessionEvent
{
}

// @tags: SessionToolCall
/// <summary>
/// Result of a permission request for a tool call.
/// </summary>
public sealed record SessionToolCallPermissionResult(
  // @tags: SessionToolCallPermissionRequest
  long Date,

  // @tags: SessionToolCallPermissionRequest
  string Result,

  // @tags: SessionToolCallPermissionRequest
  string? Mode = default,

  // @tags: SessionToolCallPermissionRequest
  IReadOnlyList<string>? AllowedTools = default,

  // @tags: SessionToolCallPermissionRequest
  string? Decision = null,

  // @tags: SessionToolCallPermissionRequest
  string? Reason = null
) {
}

// @tags: SessionEvent
public sealed record SessionToolCallEndEvent(
  // @tags: SessionToolCallEndEvent
  /// <summary>
  /// Unique for these parameters.
  /// </summary>
  string Call,

  // @tags: SessionToolCallEndEvent
  SessionToolCallPermissionResult? Permissions = default!,

  // @tags: SessionToolCallEndEvent
  string? Result = default!,

  // @tags: SessionToolCallEndEvent
  bool? IsError = default!

) : SessionEvent
{
}

// @tags: SessionToolCall
public sealed record SessionFileImage(
	// @tags: SessionToolCallImage
	int Width,

	// @tags: SessionToolCallImage
	int Height,

	// @tags: SessionToolCallImage
	string ThumbHash
) {
}
}
