using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DesktopMail.Core;

namespace DesktopMail
{
    public partial class MainWindow
    {
        private void ConfigureAccountReorder()
        {
            // The press point and the pressed card's account persist across the handlers below;
            // pressed is cleared on release or once a drag starts, so one press yields at most one
            // drag.
            Point start = default;
            string? pressed = null;
            OtherAccounts.AllowDrop = true;
            // Registered with handledEventsToo so presses already handled by inner controls still
            // arm the drag.
            OtherAccounts.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler((_, e) =>
                {
                    start = e.GetPosition(OtherAccounts);
                    // Only a press on an account card header arms a drag; a press anywhere else
                    // clears it.
                    pressed = e.OriginalSource is DependencyObject p ? AccountHeaderAt(p)?.Tag as string : null;
                }), true);
            OtherAccounts.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler((_, _) => pressed = null), true);
            OtherAccounts.AddHandler(UIElement.PreviewMouseMoveEvent,
                new MouseEventHandler((_, e) =>
                {
                    if (pressed == null || e.LeftButton != MouseButtonState.Pressed
                        || !Dragged(start, e.GetPosition(OtherAccounts))) return;
                    var account = pressed;
                    pressed = null;
                    // Never nest a list-box drag inside the toplevel mail drag.
                    if (_mailDragActive) return;
                    // Releases any mouse capture held by an inner control before the drag loop
                    // starts.
                    Mouse.Capture(null);
                    try { DragDrop.DoDragDrop(OtherAccounts, new DataObject(AccountOrderFormat, account), DragDropEffects.Move); }
                    finally { ShowInsertion(null, false); }
                    e.Handled = true;
                }), true);
            // Accept drags over the whole navigation region so the space below
            // the account cards is an allowed drop surface instead of blocking it.
            NavigationScroll.AllowDrop = true;
            // A null background is not hit-tested, so drags over empty space would never reach
            // this handler; transparent makes the whole region a target.
            if (NavigationScroll.Background == null) NavigationScroll.Background = Brushes.Transparent;
            NavigationScroll.PreviewDragOver += (_, e) =>
            {
                // Other drag data is left to the inner handlers.
                if (!e.Data.GetDataPresent(AccountOrderFormat)) return;
                e.Handled = true;
                var target = AccountDropTarget(e);
                // Dropping a card onto itself shows the no-drop cursor.
                e.Effects = target is null ? DragDropEffects.None : DragDropEffects.Move;
                ShowInsertion(target?.Target, target?.After ?? false);
            };
            NavigationScroll.PreviewDrop += (_, e) =>
            {
                if (!e.Data.GetDataPresent(AccountOrderFormat)) return;
                e.Handled = true;
                ShowInsertion(null, false);
                // The target is recomputed from the drop point rather than taken from the last
                // drag-over.
                if (AccountDropTarget(e) is { } done)
                    MoveAccountInOrder(done.Account, done.Other, done.After);
            };
        }

        private Expander? AccountHeaderAt(DependencyObject source)
        {
            // Walks up through visual parents, switching to logical parents for non-visual content
            // such as text elements, and stops at the account panel.
            for (DependencyObject? current = source; current != null && current != OtherAccounts
                ; current = current is Visual or Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
                if (current is ListBox) return null; // a message must never grab account order.
                else if (current is Expander card && card.Tag is string && OtherAccounts.Children.Contains(card))
                    return card;
            return null;
        }

        private (Expander Target, string Account, string Other, bool After)? AccountDropTarget(DragEventArgs e)
        {
            if (e.Data.GetData(AccountOrderFormat) is not string account) return null;
            var groups = OtherAccounts.Children.OfType<Expander>().Where(g => g.Tag is string).ToList();
            if (groups.Count == 0) return null;
            // Positions are relative to each card, so Y is negative above a card and at least its
            // height below it.
            var sample = AccountDropSlot(groups.Select(g => (e.GetPosition(g).Y, g.ActualHeight)).ToList());
            var card = groups[sample.Index];
            // Returns null when the slot is the dragged card itself, so no move happens.
            if (card.Tag is not string other || other == account) return null;
            return (card, account, other, sample.After);
        }

        /// <summary>
        /// Maps a drag position onto the visible account cards: the card under
        /// the pointer (before or after by its header half), the first card when
        /// the pointer is above all of them, otherwise after the last card passed.
        /// The caller ignores a dragged card's own slot.
        /// </summary>
        internal static (int Index, bool After) AccountDropSlot(IReadOnlyList<(double Y, double Height)> groups)
        {
            // The before/after split uses the top 26 units only, roughly the header, so a tall
            // expanded card counts as after once past its header; a 200-high card splits at 13.
            for (int i = 0; i < groups.Count; i++)
                if (groups[i].Y >= 0 && groups[i].Y < groups[i].Height)
                    return (i, groups[i].Y > Math.Min(groups[i].Height, 26) / 2);
            // Above the first card: insert before it. Callers must pass at least one card.
            if (groups[0].Y < 0)
                return (0, false);
            // Keep a miss below the cards in the last account card passed.
            int last = 0;
            // With Y 300 and heights 100, 100, 100 below-cards, last ends as index 2.
            for (int i = 0; i < groups.Count; i++)
                if (groups[i].Y >= groups[i].Height) last = i;
            return (last, true);
        }

        /// <summary>
        /// Moves an account next to another visible account, then saves the
        /// complete account order on this computer.
        /// </summary>
        internal void MoveAccountInOrder(string account, string target, bool after)
        {
            // Visible accounts come first in their shown order; saved accounts not shown now are
            // appended so their place is kept.
            var visible = OtherAccounts.Children.OfType<Expander>().Select(g => g.Tag as string)
                .OfType<string>().ToList();
            var moved = PaneOrder.Move(visible.Concat(PaneOrderSettings.Accounts.Where(a => !visible.Contains(a))).ToList(),
                account, target, after);
            PaneOrderSettings.Accounts = moved;
            SavePaneOrder();
            RefreshOtherAccounts();
            StatusText.Text = "Account order saved on this computer. To undo, right-click an account name and choose Reset account order.";
        }

        /// <summary>
        /// Clears this computer's account arrangement back to the usual order
        /// (default account first). Does nothing when no order is saved.
        /// </summary>
        internal void ResetAccountOrder()
        {
            // Avoids a needless save and refresh when nothing is saved.
            if (PaneOrderSettings.Accounts.Count == 0) return;
            PaneOrderSettings.Accounts = new List<string>();
            SavePaneOrder();
            RefreshOtherAccounts();
            StatusText.Text = "Accounts are back in the usual order (default account first).";
        }

        private void EnableAccountDrag(TextBlock header, AccountSettings account)
        {
            header.Cursor = Cursors.Arrow;
            AutomationHelp(header, account);
        }

        private static void AutomationHelp(TextBlock header, AccountSettings account) =>
            System.Windows.Automation.AutomationProperties.SetHelpText(header,
                $"Drag {account.EmailAddress} up or down to change the account order.");
    }
}
