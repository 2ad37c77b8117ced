/*
 * Lets staff reorder the selected event's frame cards, either by dragging one card onto another or
 * with the left and right buttons. Each path moves the card inside ActiveTemplateCards.
 * PersistActiveTemplateOrder then writes the new id order into the event, saves all events and
 * rebuilds carousel state. Finally the moved card is reselected, and
 * UpdateActiveTemplateCardSelections renumbers the cards and refreshes their highlight flags.
 */
using System;
using System.Linq;
using System.Windows;
using LandaLor.Models;

namespace LandaLor
{
    public partial class MainWindow
    {
        private void ActiveLayoutCard_Drop(object sender, DragEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not TemplateCard target)
            {
                return;
            }

            // A drop of data that is not a TemplateCard, or a drop of a card onto itself, does
            // nothing.
            if (e.Data.GetData(typeof(TemplateCard)) is not TemplateCard dragged || ReferenceEquals(dragged, target))
            {
                return;
            }

            var fromIndex = ActiveTemplateCards.IndexOf(dragged);
            var toIndex = ActiveTemplateCards.IndexOf(target);
            // Either card may have left the collection since the drag began, and Move would throw
            // on an index of -1.
            if (fromIndex < 0 || toIndex < 0)
            {
                return;
            }

            // Move removes the dragged card and inserts it at the target's old index. Dropping A
            // onto C in [A, B, C] gives [B, C, A].
            ActiveTemplateCards.Move(fromIndex, toIndex);
            PersistActiveTemplateOrder();
            SelectedTemplateCard = dragged;
            UpdateActiveTemplateCardSelections();
        }

        private void ActiveLayoutCard_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(TemplateCard))
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void MoveActiveLayoutLeft_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not TemplateCard card)
            {
                return;
            }

            var index = ActiveTemplateCards.IndexOf(card);
            // Index 0 is already leftmost. An index of -1 means the card is not in the list.
            if (index <= 0)
            {
                return;
            }

            ActiveTemplateCards.Move(index, index - 1);
            PersistActiveTemplateOrder();
            SelectedTemplateCard = card;
            UpdateActiveTemplateCardSelections();
        }

        private void MoveActiveLayoutRight_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not TemplateCard card)
            {
                return;
            }

            var index = ActiveTemplateCards.IndexOf(card);
            // The last card cannot move right. With 4 cards, index 3 stops here.
            if (index < 0 || index >= ActiveTemplateCards.Count - 1)
            {
                return;
            }

            ActiveTemplateCards.Move(index, index + 1);
            PersistActiveTemplateOrder();
            SelectedTemplateCard = card;
            UpdateActiveTemplateCardSelections();
        }

        private void PersistActiveTemplateOrder()
        {
            if (SelectedEvent == null)
            {
                return;
            }

            // The event's TemplateIds are replaced by exactly the on-screen order of template ids.
            SelectedEvent.TemplateIds = ActiveTemplateCards.Select(card => card.Template.Id).ToList();
            SelectedEvent.Touch();
            SaveEvents();
            UpdateActiveTemplateCardSelections();
            InitCarouselState();
            StatusText = "Đã cập nhật và lưu thứ tự layout cho sự kiện thành công.";
        }

        public void UpdateActiveTemplateCardSelections()
        {
            for (var i = 0; i < ActiveTemplateCards.Count; i++)
            {
                var card = ActiveTemplateCards[i];
                card.OrderNumber = i + 1;
                // Cards are matched by template id rather than by reference, so a card is
                // highlighted even if it is a different TemplateCard object for the selected
                // template.
                card.IsActiveSelected = _selectedTemplateCard != null && _selectedTemplateCard.Template.Id == card.Template.Id;
            }
        }
    }
}
