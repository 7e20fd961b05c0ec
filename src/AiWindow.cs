/*
 * A dialog that previews an AI request, sends it only when asked, and lets the person edit the
 * reply before picking an action. The constructor builds the whole layout in code. Each
 * instruction edit calls Refresh, which runs the supplied build function and shows the request
 * text in a read-only preview. AskAsync reads settings, builds the request again and awaits the
 * service under a three-minute cancellation source kept in work, which closing the window also
 * cancels. Action buttons stay disabled until the result holds non-blank text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopMail.Core;
using MailKit;
using Microsoft.Win32;

namespace DesktopMail;

/// <summary>
/// Asking the AI about something: the prompt that will be sent is shown, so never a
/// hidden request; nothing leaves the computer until the question is asked.
/// </summary>
public sealed class AiWindow : Window
{
    readonly TextBox instruction, sent, result;
    readonly TextBlock status;
    readonly Button ask;
    readonly StackPanel actions;
    readonly Func<string, AiRequest> build;
    /// <summary>
    /// True only when an instruction label was given. Then Ask is disabled while the instruction is
    /// blank. Otherwise the instruction box is never shown and build always receives an empty
    /// string.
    /// </summary>
    readonly bool needsInstruction;
    /// <summary>
    /// Cancellation source of the latest request. It is replaced on each ask and cancelled when the
    /// window closes.
    /// </summary>
    CancellationTokenSource? work;

    public string ResultText => result.Text;
    public TextBox InstructionBox => instruction;
    public TextBox SentBox => sent;
    public TextBlock StatusText => status;
    internal Button AskButton => ask;

    /// <summary>The action button the person chose, if any.</summary>
    public string? Chosen { get; private set; }

    /// <summary>
    /// <paramref name="build"/> is asked once the instruction changes, so "What will be sent"
    /// always shows exactly what would leave the computer.
    /// </summary>
    public AiWindow(string title, Func<string, AiRequest> build, string? instructionLabel,
        IReadOnlyList<string> actionLabels, string? startInstruction = null)
    {
        this.build = build;
        needsInstruction = instructionLabel != null;
        Title = title;
        Width = 640; SizeToContent = SizeToContent.Height;
        // Keeps the height-sized window 40 pixels inside the work area. The outer ScrollViewer
        // then scrolls whatever content does not fit.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        ResizeMode = ResizeMode.CanResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false; FontSize = 13; Background = Brushes.White;

        instruction = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 54, MaxHeight = 120,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4)
        };
        sent = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 110,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(246, 246, 246)), FontSize = 12,
            Padding = new Thickness(4)
        };
        result = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xC7, 0xC7, 0xC7))
        };
        status = new TextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 6) };
        ask = new Button { Content = "Ask AI", Padding = new Thickness(16, 5, 16, 5),
            FontWeight = FontWeights.SemiBold, IsDefault = true };
        actions = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right };

        var content = new StackPanel { Margin = new Thickness(16) };
        var scroll = new ScrollViewer { Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;

        if (instructionLabel != null)
        {
            content.Children.Add(new TextBlock { Text = instructionLabel,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            row.Children.Add(instruction);
            content.Children.Add(row);
            // The start text is set before TextChanged is hooked, so it does not trigger Refresh
            // here. The first preview comes from the Loaded handler.
            instruction.Text = startInstruction ?? "";
            instruction.TextChanged += (_, _) => Refresh();
        }

        // When there is no instruction to type, the preview is the main thing to read, so it
        // starts expanded.
        var disclosure = new Expander
        {
            Header = "What will be sent to the AI service (Anthropic)",
            IsExpanded = instructionLabel == null,
            Margin = new Thickness(0, 0, 0, 6), Content = sent
        };
        content.Children.Add(disclosure);

        var askRow = new DockPanel();
        DockPanel.SetDock(ask, Dock.Left);
        askRow.Children.Add(ask);
        status.Margin = new Thickness(10, 0, 0, 0); status.VerticalAlignment = VerticalAlignment.Center;
        askRow.Children.Add(status);
        content.Children.Add(askRow);

        content.Children.Add(new TextBlock { Text = "Result (you can edit it before using it)",
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
        content.Children.Add(result);

        actions.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(actions);
        foreach (var label in actionLabels)
        {
            var b = new Button { Content = label, Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(6, 0, 0, 0), IsEnabled = false };
            // Chosen is set before DialogResult, so the label is already recorded when the dialog
            // returns.
            b.Click += (_, _) => { Chosen = label; DialogResult = true; };
            actions.Children.Add(b);
        }
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
        actions.Children.Add(cancel);
        result.TextChanged += (_, _) =>
        {
            // Cancel is excluded so it always stays usable. For example, a result of only spaces
            // trims to length 0 and disables every action button.
            foreach (var b in actions.Children.OfType<Button>().Where(d => d != cancel))
                b.IsEnabled = result.Text.Trim().Length > 0;
        };

        ask.Click += async (_, _) => await AskAsync();
        Closed += (_, _) => work?.Cancel();
        Loaded += (_, _) => { Refresh(); if (needsInstruction) instruction.Focus(); };
        status.Text = "Nothing is sent until you click Ask AI.";
    }

    void Refresh()
    {
        // Exceptions from build appear as the preview text instead of escaping the event handler.
        try { sent.Text = build(instruction.Text).Text; }
        catch (Exception ex) { sent.Text = ex.Message; }
        ask.IsEnabled = !needsInstruction || instruction.Text.Trim().Length > 0;
    }

    /// <summary>Sends the request and fills the editable Result box.</summary>
    internal async Task AskAsync()
    {
        // Settings are read on every ask rather than once when the window opens.
        var ai = AiConfig.Load();
        if (!AiConfig.Ready(ai))
        {
            status.Text = "Turn on the AI assistant and enter your API key in Options > AI assistant.";
            return;
        }
        AiRequest request;
        // The request is rebuilt from the current instruction, so it comes from the same build
        // call the preview uses.
        try { request = build(instruction.Text); }
        catch (Exception ex) { status.Text = ex.Message; return; }

        // Any earlier request still running is cancelled. AskAsync is internal and can be called
        // while a previous call is pending.
        work?.Cancel();
        work = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // This call keeps its own source in a local, so a later ask that replaces work does not
        // change which token this call checks.
        var cts = work;
        ask.IsEnabled = false;
        status.Text = "Asking the AI…"; Cursor = System.Windows.Input.Cursors.AppStarting;
        try
        {
            var reply = await AiConfig.Service(ai).AskAsync(request, cts.Token);
            // If the window closed or the timeout fired after the reply arrived, the reply is
            // dropped.
            if (cts.IsCancellationRequested) return;
            result.Text = AiPrompts.CleanText(reply.Text);
            // For example, 1200 input and 340 output tokens are shown as 1,540 with
            // culture-specific grouping.
            status.Text = $"Done · {reply.InputTokens + reply.OutputTokens:N0} tokens used. Check the text before using it.";
        }
        catch (AiException ex) { status.Text = ex.Message; }
        catch (OperationCanceledException)
        { if (IsLoaded) status.Text = "The AI did not answer in time. Try again."; }
        finally { ask.IsEnabled = true; Cursor = null; }
    }
}
