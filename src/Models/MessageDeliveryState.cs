/*
 * Lists the states an outgoing message can be in, including failure.
 */
using System.Net.Http;
using System.Text.Json;
using System.Timers;


namespace Synenor.Desktop.Models;

public enum MessageDeliveryState
{
    Sending,
    Sent,
    Delivered,
    Failed
}
