// Replacement for the maker's GamerVII.Notification.Avalonia (not served): a queue of notification messages
// that the container control in .Controls shows; a message with a delay goes away by itself.
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Threading;

namespace GamerVII.Notification.Avalonia;

public interface INotificationMessageManager
{
    ObservableCollection<NotificationMessage> Messages { get; }

    NotificationMessageBuilder CreateMessage(bool isClosable, string accentColor, string title, string text);
}

public class NotificationMessage(INotificationMessageManager manager, bool isClosable, IBrush accent, string title, string text)
{
    public bool IsClosable { get; } = isClosable;
    public IBrush Accent { get; } = accent;
    public string Title { get; } = title;
    public string Text { get; } = text;

    public void Close() => Dispatcher.UIThread.Post(() => manager.Messages.Remove(this));
}

public class NotificationMessageManager : INotificationMessageManager
{
    public ObservableCollection<NotificationMessage> Messages { get; } = [];

    public NotificationMessageBuilder CreateMessage(bool isClosable, string accentColor, string title, string text) =>
        new(new NotificationMessage(this, isClosable, new SolidColorBrush(Color.Parse(accentColor)), title, text), this);
}

public class NotificationMessageBuilder(NotificationMessage message, INotificationMessageManager manager)
{
    internal TimeSpan? Delay { get; set; }

    public DismissBuilder Dismiss() => new(this);

    public void Queue()
    {
        Dispatcher.UIThread.Post(() =>
        {
            manager.Messages.Add(message);
            if (Delay is { } delay) DispatcherTimer.RunOnce(message.Close, delay);
        });
    }
}

public class DismissBuilder(NotificationMessageBuilder builder)
{
    public NotificationMessageBuilder WithDelay(TimeSpan delay)
    {
        builder.Delay = delay;
        return builder;
    }
}
