/*
 * Immutable records exchanged with the signaling service: a call's state, an end notice with its
 * reason, and an operation outcome.
 */
namespace Synenor.Desktop.Calling;

public sealed record CallSnapshot(Guid CallId, Guid CallerProfileId, Guid CalleeProfileId, CallType Type, CallState State, DateTimeOffset CreatedAt, DateTimeOffset? AnsweredAt);
public sealed record CallEndedNotification(Guid CallId, string Reason);
public sealed record CallOperationResult(bool Succeeded, string? Error, CallSnapshot? Call);
