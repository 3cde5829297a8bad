/*
 * Immutable group-call records: a participant, a signal sent by one participant, and a snapshot of
 * call type and peers.
 */
using System;

namespace Synenor.Desktop.Calling;

public sealed record GroupCallPeer(Guid ProfileId, string DisplayName);

public sealed record GroupCallSignal(Guid GroupId, GroupCallPeer Sender, string Kind, string Payload);

public sealed record GroupCallSnapshot(Guid GroupId, CallType Type, GroupCallPeer[] Peers);
