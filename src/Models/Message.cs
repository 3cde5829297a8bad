/*
 * One chat message as shown in the list. The derived texts build on each other, so
 * HistoryAccessibleText is "Sender: Text, " followed by SentAt in the current culture's short date
 * and time format ("g").
 */
namespace Synenor.Desktop.Models;

public class Message
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ConversationId { get; set; }
    public string SenderName { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public bool IsIncoming { get; set; }
    public MessageDeliveryState DeliveryState { get; set; }

    public bool IsOutgoing => !IsIncoming;
    public string TimestampText => SentAt.ToString("g");
    public string HistoryAccessibleText => $"{AccessibleText}, {TimestampText}";

    public string AccessibleText => $"{SenderName}: {Text}";

    public override string ToString() => AccessibleText;
}
