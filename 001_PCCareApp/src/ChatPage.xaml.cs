/*
 * Runs a chat panel: the user's text becomes a right-aligned bubble, the visible conversation goes
 * to ChatClient.StreamAsync, and streamed pieces are appended to an assistant bubble as they
 * arrive. All bubbles live in one observable collection bound to the list, so adding or removing a
 * bubble, or appending text to one, updates the view directly. Tip bubbles are shown but never
 * sent.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PCCare.Core;

namespace PCCare.App;

public sealed class ChatBubble : System.ComponentModel.INotifyPropertyChanged
{
    public required string RoleText { get; init; }
    /// <summary>
    /// Backing field that AppendText can grow after construction; the init accessor sets it without
    /// raising PropertyChanged, and only AppendText notifies.
    /// </summary>
    private string _text = "";
    public string Text
    {
        get => _text;
        init => _text = value;
    }

    /// <summary>把一段增量文字（SSE 的 delta）拼到正文上。</summary>
    public void AppendText(string delta)
    {
        _text += delta;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Text)));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public required HorizontalAlignment Align { get; init; }
    public required string BubbleBg { get; init; }
    public required string BubbleBorder { get; init; }
    public required string RoleFg { get; init; }
    public required Thickness Margin { get; init; }

    /// <summary>
    /// The three factories differ only in role label, side and colours; the 60-unit margin on the
    /// opposite side keeps user and assistant bubbles from spanning the full width.
    /// </summary>
    public static ChatBubble User(string t) => new()
    {
        RoleText = "我", Text = t,
        Align = HorizontalAlignment.Right,
        BubbleBg = "#E8F1FF", BubbleBorder = "#D2E3FB", RoleFg = "#2B5FA8",
        Margin = new Thickness(60, 0, 0, 10),
    };

    public static ChatBubble Ai(string t) => new()
    {
        RoleText = "PCCare 助手", Text = t,
        Align = HorizontalAlignment.Left,
        BubbleBg = "#FFFFFF", BubbleBorder = "#E3E8EF", RoleFg = "#0B7A55",
        Margin = new Thickness(0, 0, 60, 10),
    };

    public static ChatBubble Note(string t) => new()
    {
        RoleText = "提示", Text = t,
        Align = HorizontalAlignment.Center,
        BubbleBg = "#F7F9FC", BubbleBorder = "#EDF1F6", RoleFg = "#7A8798",
        Margin = new Thickness(0, 0, 0, 10),
    };
}

public partial class ChatPage : Page
{
    /// <summary>
    /// Starts with one tip bubble; its tip role label is what later keeps it out of the history.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ChatBubble> _bubbles = new()
    {
        ChatBubble.Note("有电脑方面的问题可以直接问我，比如「C 盘为什么总是满」。"),
    };

    public ChatPage()
    {
        InitializeComponent();
        BubbleList.ItemsSource = _bubbles;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text.Trim();
        if (text.Length == 0) return;
        InputBox.Text = "";
        _bubbles.Add(ChatBubble.User(text));
        // 提示气泡不算对话内容，只把「我」和助手的话发过去
        var history = _bubbles.Where(b => b.RoleText != "提示")
            .Select(b => new ChatMessage { Role = b.RoleText == "我" ? "user" : "assistant", Content = b.Text }).ToList();
        // The empty assistant bubble is added after the history is built, so the placeholder is
        // never sent as an assistant turn; streamed deltas fill it in.
        var ai = ChatBubble.Ai("");
        _bubbles.Add(ai);
        SendButton.IsEnabled = false;
        try
        {
            // Each delta goes through the Dispatcher before touching the bubble and the scroller,
            // which also keeps the newest text in view.
            var error = await ChatClient.StreamAsync(history, d => Dispatcher.Invoke(() => { ai.AppendText(d); Scroller.ScrollToEnd(); }));
            if (error is not null)
            {
                // If the stream failed before any text arrived, the empty bubble is dropped;
                // partial text is kept. The error is shown as a tip, so it is left out of later
                // histories.
                if (ai.Text.Length == 0) _bubbles.Remove(ai);
                _bubbles.Add(ChatBubble.Note(error));
            }
            Telemetry.Track("chat.send", new() { ["outcome"] = error is null ? "ok" : "failed" });
        }
        catch (Exception ex)
        {
            _bubbles.Add(ChatBubble.Note("❌ " + ex.Message));
            Telemetry.TrackError("chat.send", ex);
        }
        finally { SendButton.IsEnabled = true; Scroller.ScrollToEnd(); }
    }
}
