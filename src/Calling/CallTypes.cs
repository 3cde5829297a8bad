/*
 * Defines voice and video call kinds, the call lifecycle states, and an immutable record that
 * carries one WebRTC signal for a call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Synenor.Desktop.Calling;

public enum CallType
{
    Voice,
    Video
}

public enum CallState
{
    Ringing,
    Connected,
    Ended
}

public sealed record WebRtcSignal(Guid CallId, Guid SenderProfileId, string Kind, string Payload);
