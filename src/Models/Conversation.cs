/*
 * Pairs one contact with an observable list of its messages; Id is a new Guid unless set.
 */
using System.Collections.ObjectModel;

namespace Synenor.Desktop.Models;

public class Conversation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Contact Contact { get; set; } = new();
    public ObservableCollection<Message> Messages { get; set; } = new();
}
