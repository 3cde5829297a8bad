using System.Net.Http;
using System.Text.Json;
using System.Timers;

using WinRT.Interop;
using Windows.Storage.Pickers;

namespace Synenor.Desktop.Models;

/// <summary>
/// Sending is the zero value, so an unset state reads as still sending.
/// </summary>
public enum MessageDeliveryState
{
    Sending,
    Sent,
    Delivered,
    Failed
}
