using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// Adds or edits a payment: what it is, how much, when it first falls due, how often it repeats
/// and until when, the reminder lead and the login details. The store checks the values on save.
/// </summary>
internal sealed class PaymentForm : Window
{
    private readonly Payment? original;
    private readonly TextBox title = new(), category = new(), amount = new(), currency = new(), remind = new(), loginUrl = new(), loginId = new();
    private readonly TextBox remarks = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, VerticalContentAlignment = VerticalAlignment.Top };
    private readonly PasswordBox password = new() { Padding = new Thickness(6, 4, 6, 4) };
    private readonly DateTimePicker firstDue = new() { TimeVisible = false }, ends = new() { TimeVisible = false };
    private readonly ComboBox repeat = new() { ItemsSource = PaymentRepeat.Choices, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>The payment as entered, set when the form closes with Save.</summary>
    public Payment? Result { get; private set; }
    public bool DeleteRequested { get; private set; }

    public PaymentForm(Payment? payment)
    {
        original = payment;
        Title = payment is null ? "New payment" : payment.Title + "  -  Payment";
        Width = 560; SizeToContent = SizeToContent.Height; MinWidth = 420;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        InputBindings.Add(new KeyBinding(new GroupwareEditWindow.RelayCommand(Close), Key.Escape, ModifierKeys.None));

        var root = new DockPanel { Background = Brushes.White };
        Content = root;
        var ribbon = new WrapPanel { Margin = new Thickness(8, 6, 8, 6) };
        var bar = new Border { Child = ribbon, Background = GroupwareEditWindow.RibbonFill, BorderBrush = OrganizerView.LineBrush, BorderThickness = new Thickness(0, 0, 0, 1) };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        GroupwareEditWindow.RibbonButton("\uE74E", "Save & Close", "Save this payment", ribbon).Click += (_, _) => Save();
        if (payment is not null)
            GroupwareEditWindow.RibbonButton("\uE74D", "Delete", "Delete this payment", ribbon).Click += (_, _) => { DeleteRequested = true; DialogResult = true; };

        var form = PaymentFormLayout.Grid(root);
        foreach (var box in new[] { title, category, amount, currency, remind, loginUrl, loginId, remarks }) GroupwareEditWindow.Boxed(box);
        PaymentFormLayout.Row(form, "Title", title);
        PaymentFormLayout.Row(form, "Category", category);
        PaymentFormLayout.Row(form, "Amount", PaymentFormLayout.Pair(amount, currency));
        amount.Width = 120; currency.Width = 70;
        PaymentFormLayout.Row(form, "First due", firstDue);
        PaymentFormLayout.Row(form, "Repeats", repeat);
        PaymentFormLayout.Row(form, "Ends", ends);
        PaymentFormLayout.Row(form, "Remind (days)", remind);
        remind.Width = 70; remind.HorizontalAlignment = HorizontalAlignment.Left;
        remind.ToolTip = "Days before the due date; -1 for no reminder";
        PaymentFormLayout.Row(form, "Login address", loginUrl);
        PaymentFormLayout.Row(form, "Login name", loginId);
        PaymentFormLayout.Row(form, "Password", password);
        PaymentFormLayout.Row(form, "Remarks", remarks);

        title.Text = payment?.Title ?? "";
        category.Text = payment?.Category ?? "";
        amount.Text = (payment?.Amount ?? 0).ToString("0.00", CultureInfo.CurrentCulture);
        currency.Text = payment?.Currency ?? PaymentSchedule.DefaultCurrency;
        firstDue.Value = payment?.FirstDue ?? DateTime.Today;
        repeat.SelectedItem = payment?.Repeat ?? "Monthly";
        ends.Value = payment?.Ends;
        remind.Text = (payment?.RemindDays ?? 3).ToString(CultureInfo.CurrentCulture);
        loginUrl.Text = payment?.LoginUrl ?? "";
        loginId.Text = payment?.LoginId ?? "";
        remarks.Text = payment?.Remarks ?? "";
        Loaded += (_, _) => title.Focus();
    }

    private void Save()
    {
        try
        {
            if (!decimal.TryParse(amount.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var money))
                throw new ArgumentException("Enter the amount as a number.");
            if (!int.TryParse(remind.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var lead))
                throw new ArgumentException("Enter the reminder as a number of days.");
            var due = firstDue.Value ?? throw new ArgumentException("Choose the first due date.");
            // An untouched password box keeps the stored password.
            var secret = password.Password.Length > 0 ? PaymentStore.Protect(password.Password) : original?.ProtectedPassword ?? "";
            var entered = original ?? new Payment(Guid.NewGuid(), "", 0, "", due, "Once", null, 0, "", "", "", "");
            Result = entered with
            {
                Title = title.Text.Trim(), Category = category.Text.Trim(), Amount = money, Currency = currency.Text.Trim(),
                FirstDue = due, Repeat = repeat.SelectedItem as string ?? "Once", Ends = ends.Value,
                RemindDays = lead, LoginUrl = loginUrl.Text.Trim(), LoginId = loginId.Text.Trim(),
                ProtectedPassword = secret, Remarks = remarks.Text,
            };
            DialogResult = true;
        }
        catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "Payment"); }
    }
}

/// <summary>The label-and-field grid of the payment windows.</summary>
internal static class PaymentFormLayout
{
    internal static Grid Grid(DockPanel root)
    {
        var form = new Grid { Margin = new Thickness(16, 12, 16, 12) };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        form.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(form);
        return form;
    }

    internal static void Row(Grid form, string label, UIElement field)
    {
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = GroupwareEditWindow.Label(label);
        System.Windows.Controls.Grid.SetRow(name, form.RowDefinitions.Count - 1);
        form.Children.Add(name);
        if (field is FrameworkElement f) f.Margin = new Thickness(0, 4, 0, 4);
        System.Windows.Controls.Grid.SetRow(field, form.RowDefinitions.Count - 1);
        System.Windows.Controls.Grid.SetColumn(field, 1);
        form.Children.Add(field);
    }

    internal static UIElement Pair(UIElement a, UIElement b)
    {
        var pair = new StackPanel { Orientation = Orientation.Horizontal };
        pair.Children.Add(a);
        if (b is FrameworkElement f) f.Margin = new Thickness(8, 0, 0, 0);
        pair.Children.Add(b);
        return pair;
    }
}
