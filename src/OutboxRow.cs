/*
 * Presents one outbox item as a display row, deriving recipient, subject, time and status text
 * plus a status brush. Every derived property reads the item on each access, and the event
 * accessors discard handlers, so bindings are never told of changes.
 */
using System.ComponentModel;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

public sealed class OutboxRow : INotifyPropertyChanged
{
    public OutboxRow(OutboxItem item, string to, string cc, string preview)
    {
        Item = item;
        To = to;
        Cc = cc;
        Preview = preview;
    }

    public OutboxItem Item { get; }
    public Guid Id => Item.Id;
    public string To { get; }
    public string Cc { get; }
    public string Preview { get; }

    public string RecipientLabel => To.Length > 0 ? To : "(no recipients)";

    public string Subject =>
        !string.IsNullOrWhiteSpace(Item.Subject) ? Item.Subject : "(no subject)";

    public string TimeText
    {
        get
        {
            // Waiting items show their scheduled send time, others their queue time; times from
            // today show as a short time, earlier ones as weekday, day and month.
            var d = (Item.Waiting ? Item.SendAfter!.Value : Item.Queued).LocalDateTime;
            return d.Date == DateTime.Today ? d.ToString("t") : d.ToString("ddd d MMM");
        }
    }

    public string StatusText => Item.State switch
    {
        "Sending" => "Sending…",
        "Check delivery" => "Not confirmed · check Sent Items",
        "Queued" when Item.Waiting => "Send later · " + Item.SendAfter!.Value.LocalDateTime.ToString("ddd d MMM, h:mm tt"),
        "Queued" => "Waiting to send",
        _ => Item.State,
    };

    public Brush StatusBrush => Item.State switch
    {
        "Check delivery" => Brushes.Firebrick,
        "Sending" => OutboxView.Accent,
        _ => OutboxView.Muted,
    };

    /// <summary>
    /// Key differs between two rows of the same item whenever state, schedule or detail differs.
    /// </summary>
    public string Key => Item.Id + "|" + Item.State + "|" + Item.SendAfter + "|" + Item.Detail;

    public event PropertyChangedEventHandler? PropertyChanged
    {
        add { }
        remove { }
    }
}
