/*
 * Drives the template carousel, the dashboard shortcuts and the welcome video preview of a partial
 * window class. Buttons, dots, the mouse wheel, clicks and swipes all resolve to a target card
 * index and go through AnimateCarouselToIndex. That method stores the index, scrolls the
 * carousel's ScrollViewer and pushes the centred card back into SelectedTemplateCard and the
 * ListBox. The _isUpdatingCarouselSelection and _isCarouselDragging flags keep those selection
 * writes from re-entering the scroll logic. Touch and mouse input share one drag state machine
 * (HandleDragDown, HandleDragMove, HandleDragUp), and _isTouchActive stops mouse events promoted
 * from touch from starting a second drag.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using LandaLor.Models;
using LandaLor.Services;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using ListView = System.Windows.Controls.ListView;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Cursors = System.Windows.Input.Cursors;
using DragDropEffects = System.Windows.DragDropEffects;
using FlowDirection = System.Windows.FlowDirection;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using DashCap = System.Drawing.Drawing2D.DashCap;
using Stopwatch = System.Diagnostics.Stopwatch;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace LandaLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Carousel state: the centred card's index, the guard against selection writes coming
        /// back into the scroll logic, the drag under way (press point and time, last sample,
        /// start offset, smoothed velocity in px/ms), the one finger or mouse button that owns it,
        /// and the time of the last wheel step.
        /// </summary>
        private int _currentCarouselIndex;
        private bool _isUpdatingCarouselSelection;
        private bool _isCarouselDragging;
        private Point? _carouselDragStartPoint;
        private Point _carouselLastMovePoint;
        private DateTime _carouselDragStartTime;
        private DateTime _carouselLastMoveTime;
        private double _carouselDragStartOffset;
        private double _dragVelocityX;
        private int? _activeCarouselTouchId;
        private bool _isTouchActive;
        private bool _isMouseDown;
        private DateTime _lastWheelTime = DateTime.MinValue;

        /// <summary>
        /// Single path for moving the carousel. It clamps the index, publishes it, scrolls to the
        /// offset from GetCardTargetOffset (either at once or animated), then makes the card at
        /// that index the selection. Out-of-range input is clamped rather than rejected, so with 4
        /// cards an index of 9 lands on 3 and -2 lands on 0.
        /// </summary>
        public void AnimateCarouselToIndex(int targetIndex, bool immediate = false)
        {
            // With no cards there is nothing to clamp against, because Count - 1 would be -1.
            if (ActiveTemplateCards.Count == 0) return;
            targetIndex = Math.Clamp(targetIndex, 0, ActiveTemplateCards.Count - 1);
            // The field is written before any scrolling, so deferred callbacks and later Prev/Next
            // steps already see the new index.
            _currentCarouselIndex = targetIndex;
            OnPropertyChanged(nameof(CurrentCarouselIndex));
            OnPropertyChanged(nameof(CarouselPositionText));
            // Padding is refreshed before the target offset is read, because that offset can
            // depend on the current padding.
            UpdateCarouselPadding();

            var scroller = GetCarouselScrollViewer();
            double targetOffset = GetCardTargetOffset(targetIndex);

            if (scroller != null)
            {
                // Immediate jumps are used for layout resets. Any running smooth animation is
                // stopped first so it cannot keep pulling the offset toward an older target.
                if (immediate)
                {
                    StopScrollAnimation();
                    scroller.ScrollToHorizontalOffset(targetOffset);
                }
                else
                {
                    // Animated path used for user navigation such as buttons, dots, swipes and the
                    // wheel.
                    SmoothScrollToOffset(targetOffset);
                }
            }
            else
            {
                // Fallback if scroller not loaded yet
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    // The scroller is looked up again inside the deferred call, because the one
                    // captured earlier was null. If it is still missing, nothing scrolls.
                    var s = GetCarouselScrollViewer();
                    if (s != null)
                    {
                        // Padding and offset are recomputed here rather than reused, since layout
                        // may have changed between queueing this call and running it.
                        UpdateCarouselPadding();
                        double offset = GetCardTargetOffset(targetIndex);
                        s.ScrollToHorizontalOffset(offset);
                    }
                }));
            }

            // Keep SelectedTemplateCard in sync with the centered card
            if (!_isUpdatingCarouselSelection)
            {
                // Setting SelectedTemplateCard or the ListBox selection raises
                // CarouselList_SelectionChanged. The flag makes that handler return early, so it
                // does not call back into this method. The finally block clears the flag even if a
                // setter throws.
                try
                {
                    _isUpdatingCarouselSelection = true;
                    var card = ActiveTemplateCards[targetIndex];
                    // The property is only assigned when the card differs. When it is unchanged,
                    // the per-card selection flags are refreshed directly, because no property
                    // change would trigger that refresh.
                    if (SelectedTemplateCard != card)
                    {
                        SelectedTemplateCard = card;
                    }
                    else
                    {
                        UpdateActiveTemplateCardSelections();
                    }
                    // The ListBox selection is mirrored too, so list-bound visuals such as the
                    // dots follow the centred card.
                    if (CarouselLayoutList != null && CarouselLayoutList.SelectedItem != card)
                    {
                        CarouselLayoutList.SelectedItem = card;
                    }
                }
                finally
                {
                    _isUpdatingCarouselSelection = false;
                }
            }
        }

        /// <summary>
        /// Sets up the carousel index after the card collection changes. It prefers the selected
        /// card's position, falls back to the clamped previous index, and queues an immediate
        /// scroll once layout has run.
        /// </summary>
        public void InitCarouselState()
        {
            OnPropertyChanged(nameof(MaxCarouselIndex));
            if (ActiveTemplateCards.Count > 0)
            {
                int selectedIndex = SelectedTemplateCard == null ? -1 : ActiveTemplateCards.IndexOf(SelectedTemplateCard);
                // Example: if the selected card is not in the list and the old index was 7 with 3
                // cards, the index becomes MaxCarouselIndex. That value is read right after its
                // change notification above.
                _currentCarouselIndex = selectedIndex >= 0 ? selectedIndex : Math.Clamp(_currentCarouselIndex, 0, MaxCarouselIndex);
                // This always assigns a card, so a non-empty carousel never leaves this method
                // without a selection.
                SelectedTemplateCard = ActiveTemplateCards[_currentCarouselIndex];
                SyncCarouselToSelectedCard();
                // The scroll is deferred to Loaded priority so the ScrollViewer and card sizes
                // exist before the offset is computed.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    EnsureCarouselTransform();
                    AnimateCarouselToIndex(_currentCarouselIndex, immediate: true);
                }));
            }
            else
            {
                // With an empty collection the index resets to 0 and bound position text is
                // refreshed. No card is selected here.
                _currentCarouselIndex = 0;
                OnPropertyChanged(nameof(CurrentCarouselIndex));
                OnPropertyChanged(nameof(CarouselPositionText));
            }
        }

        /// <summary>
        /// Moves _currentCarouselIndex to the selected card's position without scrolling, and only
        /// raises notifications when the index actually changes.
        /// </summary>
        private void SyncCarouselToSelectedCard()
        {
            int selectedIndex = SelectedTemplateCard == null ? -1 : ActiveTemplateCards.IndexOf(SelectedTemplateCard);
            // A null selection, or a card no longer in ActiveTemplateCards, leaves the index
            // untouched.
            if (selectedIndex < 0)
            {
                return;
            }

            if (_currentCarouselIndex != selectedIndex)
            {
                _currentCarouselIndex = selectedIndex;
                OnPropertyChanged(nameof(CurrentCarouselIndex));
                OnPropertyChanged(nameof(CarouselPositionText));
            }
        }

        /// <summary>
        /// Scrolls to whatever the ListBox selected, for example through keyboard or automation.
        /// </summary>
        private void CarouselList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made during a drag, or written back by AnimateCarouselToIndex
            // itself, are ignored. This avoids fighting the drag or looping.
            if (_isCarouselDragging || _isUpdatingCarouselSelection)
            {
                return;
            }

            // Scroll the carousel to the newly selected card
            if (sender is ListBox list && list.SelectedItem is TemplateCard card)
            {
                int idx = ActiveTemplateCards.IndexOf(card);
                if (idx >= 0)
                {
                    AnimateCarouselToIndex(idx, immediate: false);
                }
            }
        }

        /// <summary>
        /// Turns off the platform stylus gestures on the list, then queues an immediate scroll to
        /// the current index once the list has been laid out.
        /// </summary>
        private void CarouselList_Loaded(object sender, RoutedEventArgs e)
        {
            if (CarouselLayoutList != null)
            {
                // Press-and-hold, flicks and tap/touch feedback are disabled. This leaves raw
                // touch events to the custom drag handlers below, without the system gesture layer
                // acting on them first.
                System.Windows.Input.Stylus.SetIsPressAndHoldEnabled(CarouselLayoutList, false);
                System.Windows.Input.Stylus.SetIsFlicksEnabled(CarouselLayoutList, false);
                System.Windows.Input.Stylus.SetIsTapFeedbackEnabled(CarouselLayoutList, false);
                System.Windows.Input.Stylus.SetIsTouchFeedbackEnabled(CarouselLayoutList, false);
            }

            // The scroll only happens if the list is visible and a card is selected, so a hidden
            // list does not get positioned with zero sizes.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                EnsureCarouselTransform();
                if (CarouselLayoutList?.IsVisible == true && SelectedTemplateCard != null)
                {
                    AnimateCarouselToIndex(_currentCarouselIndex, immediate: true);
                }
            }));
        }

        /// <summary>
        /// Steps back one card and wraps around. It does nothing when there are one or no cards.
        /// </summary>
        private void CarouselPrev_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveTemplateCards.Count <= 1) return;
            // The count is added before the modulo so the result never goes negative. With 5 cards
            // and index 0, (0 - 1 + 5) % 5 = 4, the last card.
            int targetIndex = (_currentCarouselIndex - 1 + ActiveTemplateCards.Count) % ActiveTemplateCards.Count;
            AnimateCarouselToIndex(targetIndex, immediate: false);
        }

        private void CarouselNext_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveTemplateCards.Count <= 1) return;
            // Wraps forward. With 5 cards and index 4, (4 + 1) % 5 = 0.
            int targetIndex = (_currentCarouselIndex + 1) % ActiveTemplateCards.Count;
            AnimateCarouselToIndex(targetIndex, immediate: false);
        }

        /// <summary>
        /// Each dot's DataContext is its TemplateCard, so the dot maps to a card index by identity
        /// in ActiveTemplateCards. Cards not in the list are ignored.
        /// </summary>
        private void CarouselDot_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is Models.TemplateCard card)
            {
                int targetIndex = ActiveTemplateCards.IndexOf(card);
                if (targetIndex >= 0)
                {
                    AnimateCarouselToIndex(targetIndex, immediate: false);
                }
            }
        }

        /// <summary>
        /// Resizes every card to the stage area. The shared static size on TemplateCard is updated,
        /// each card is told to re-measure, and the current card is re-centred.
        /// </summary>
        private void CarouselStageGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Height <= 0 || e.NewSize.Width <= 0) return;

            // The layout counts as compact when the stage is taller than it is wide, such as a
            // portrait booth screen.
            bool isCompactLayout = e.NewSize.Width < e.NewSize.Height;

            // Calculate dynamic card heights
            double maxHeightCandidate = isCompactLayout ? e.NewSize.Width * 0.44 : e.NewSize.Width * 0.275;
            // Landscape example, 1600x900: candidate 1600*0.275 = 440, 900*0.74 = 666, the smaller
            // is 440, which stays within 180..520. Portrait example, 600x900: 600*0.44 = 264
            // against 666, so the height is 264.
            double newHeight = Math.Clamp(Math.Min(e.NewSize.Height * 0.74, maxHeightCandidate), 180, 520);

            // Calculate dynamic card widths
            double newWidth = isCompactLayout
                ? Math.Clamp(e.NewSize.Width * 0.48, 180, 440)
                : Math.Clamp(e.NewSize.Width * 0.27, 220, 480);

            // Changes under one pixel are skipped, so small size jitters do not re-notify every
            // card and re-scroll.
            if (Math.Abs(TemplateCard.GlobalBaseHeight - newHeight) < 1.0 &&
                Math.Abs(TemplateCard.GlobalMaxWidth - newWidth) < 1.0)
            {
                return;
            }

            TemplateCard.GlobalBaseHeight = newHeight;
            TemplateCard.GlobalMaxWidth = newWidth;

            // The size lives in statics shared by all cards, so each active card has to raise its
            // own dimension notifications for bindings to pick up the new values.
            foreach (var card in ActiveTemplateCards)
            {
                card.NotifyDimensionsChanged();
            }

            UpdateCarouselPadding();

            // Re-centring runs at Background priority, after the cards have re-measured at their
            // new size, so the offset is computed from the final widths.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                AnimateCarouselToIndex(_currentCarouselIndex, immediate: true);
            }));
        }

        /// <summary>
        /// Finds the TemplateCard at a point in list coordinates. It hit-tests and then walks up
        /// the visual tree until it finds an element whose DataContext is a card, or until it
        /// reaches the list itself.
        /// </summary>
        private Models.TemplateCard? GetCardUnderPoint(Point pos)
        {
            if (CarouselLayoutList == null) return null;
            var hit = CarouselLayoutList.InputHitTest(pos) as DependencyObject;
            // The walk stops at CarouselLayoutList. A hit on the list's own background or padding
            // therefore returns null instead of picking up the list's DataContext.
            while (hit != null && hit != CarouselLayoutList)
            {
                if (hit is ListBoxItem item && item.DataContext is Models.TemplateCard card)
                {
                    return card;
                }
                // Elements inside a card template inherit the card as DataContext, so the first
                // match can come before the ListBoxItem is reached.
                if (hit is FrameworkElement fe && fe.DataContext is Models.TemplateCard card2)
                {
                    return card2;
                }
                hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
            }
            return null;
        }

        private void CarouselList_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Disable the automatic virtualized scroll behavior when selecting items,
            // which causes jittery, staggered, or undesired horizontal panning.
            // Our custom dedicated offset animation is used exclusively instead.
            e.Handled = true;
        }

        /// <summary>
        /// Records where and when a press started, plus the scroll offset at that moment. It does
        /// not mark a drag yet, because HandleDragMove decides whether the press becomes a drag or
        /// stays a click.
        /// </summary>
        private void HandleDragDown(Point pos)
        {
            var scroller = GetCarouselScrollViewer();
            if (scroller == null) return;

            // A running snap animation is stopped so the finger takes over from the current offset
            // rather than the animation's target.
            StopScrollAnimation();
            _carouselDragStartPoint = pos;
            _carouselLastMovePoint = pos;
            _carouselDragStartTime = DateTime.UtcNow;
            _carouselLastMoveTime = DateTime.UtcNow;
            _carouselDragStartOffset = scroller.HorizontalOffset;
            _dragVelocityX = 0;
            _isCarouselDragging = false;
        }

        /// <summary>
        /// Pans the scroller with the pointer once it has moved more than 14 px horizontally. It
        /// also keeps a smoothed velocity in pixels per millisecond for HandleDragUp.
        /// </summary>
        private void HandleDragMove(Point pos)
        {
            // Moves without a recorded press, such as stray moves after release, are ignored.
            if (_carouselDragStartPoint == null) return;
            var scroller = GetCarouselScrollViewer();
            if (scroller == null) return;

            double diffX = pos.X - _carouselDragStartPoint.Value.X;
            // Once the drag has started it stays active, even if the pointer returns inside the 14
            // px dead zone.
            if (Math.Abs(diffX) > 14.0 || _isCarouselDragging)
            {
                _isCarouselDragging = true;

                var now = DateTime.UtcNow;
                double dt = (now - _carouselLastMoveTime).TotalMilliseconds;
                // Samples less than 3 ms apart are skipped. This avoids dividing by a near-zero
                // interval and getting velocity spikes.
                if (dt > 3.0)
                {
                    double instantVelocity = (pos.X - _carouselLastMovePoint.X) / dt;
                    // Exponential smoothing with a weight of 0.7 on the newest sample. Example:
                    // from 0, a move of -12 px over 10 ms gives an instant value of -1.2 and a
                    // smoothed value of -0.84.
                    _dragVelocityX = (_dragVelocityX * 0.3) + (instantVelocity * 0.7);
                    _carouselLastMovePoint = pos;
                    _carouselLastMoveTime = now;
                }

                // Content moves with the finger, so dragging right (positive diffX) lowers the
                // offset and reveals earlier cards.
                double targetOffset = _carouselDragStartOffset - diffX;
                // The offset is clamped to 0..ScrollableWidth. Math.Max guards against a negative
                // scrollable width before the content is measured.
                scroller.ScrollToHorizontalOffset(Math.Clamp(targetOffset, 0, Math.Max(0, scroller.ScrollableWidth)));
            }
        }

        /// <summary>
        /// Ends a press. It decides between a tap on a card, a swipe to the next or previous card
        /// (with wrap-around), or a snap to whichever card is nearest the centre.
        /// </summary>
        private void HandleDragUp(Point pos)
        {
            if (_carouselDragStartPoint == null) return;
            double diffX = pos.X - _carouselDragStartPoint.Value.X;
            double dtTotal = (DateTime.UtcNow - _carouselDragStartTime).TotalMilliseconds;
            // Drag state is cleared before any navigation, so the SelectionChanged calls raised by
            // AnimateCarouselToIndex are no longer suppressed as part of a drag.
            _carouselDragStartPoint = null;
            bool wasDragging = _isCarouselDragging;
            _isCarouselDragging = false;

            // A tap means no drag began, movement was at most 14 px, and the press lasted under
            // 400 ms. A slower still press falls through to the swipe checks, which then see no
            // movement and snap.
            if (!wasDragging && Math.Abs(diffX) <= 14.0 && dtTotal < 400.0)
            {
                // It was a click! Check which card was clicked
                var clickedCard = GetCardUnderPoint(pos);
                if (clickedCard != null)
                {
                    int clickedIdx = ActiveTemplateCards.IndexOf(clickedCard);
                    if (clickedIdx >= 0)
                    {
                        AnimateCarouselToIndex(clickedIdx, immediate: false);
                        return;
                    }
                }

                // A tap on empty space, or on a card no longer in the list, re-centres the nearest
                // card.
                SnapToClosestCardToCenter();
                return;
            }

            if (ActiveTemplateCards.Count > 1)
            {
                // The swipe rules do not depend on which card is under the pointer.
                bool hasRecentSwipe = dtTotal < 600 && Math.Abs(diffX) > 20.0;

                // Any one rule is enough: velocity past 0.08 px/ms, a quick move over 20 px within
                // 600 ms, or a total move over 35 px. Leftward motion goes to the next card. Next
                // is tested first, so it wins if both directions somehow qualify.
                bool triggerNext = _dragVelocityX < -0.08 || (hasRecentSwipe && diffX < -20.0) || diffX < -35.0;
                bool triggerPrev = _dragVelocityX > 0.08 || (hasRecentSwipe && diffX > 20.0) || diffX > 35.0;

                if (triggerNext)
                {
                    int nextIdx = (_currentCarouselIndex + 1) % ActiveTemplateCards.Count;
                    AnimateCarouselToIndex(nextIdx, immediate: false);
                    return;
                }
                else if (triggerPrev)
                {
                    int prevIdx = (_currentCarouselIndex - 1 + ActiveTemplateCards.Count) % ActiveTemplateCards.Count;
                    AnimateCarouselToIndex(prevIdx, immediate: false);
                    return;
                }
            }

            SnapToClosestCardToCenter();
        }

        /// <summary>
        /// Animates to the card whose target offset is closest to the current scroll offset. This
        /// picks a resting card after a drag that did not count as a swipe.
        /// </summary>
        private void SnapToClosestCardToCenter()
        {
            var scroller = GetCarouselScrollViewer();
            if (scroller == null || ActiveTemplateCards.Count == 0) return;

            double currentOffset = scroller.HorizontalOffset;
            // The current index is the starting value. On a tie the earlier index wins, because
            // only a strictly smaller distance replaces it.
            int closestIdx = _currentCarouselIndex;
            double minDiff = double.MaxValue;

            for (int i = 0; i < ActiveTemplateCards.Count; i++)
            {
                double targetOffset = GetCardTargetOffset(i);
                double diff = Math.Abs(targetOffset - currentOffset);
                if (diff < minDiff)
                {
                    minDiff = diff;
                    closestIdx = i;
                }
            }

            AnimateCarouselToIndex(closestIdx, immediate: false);
        }

        /// <summary>
        /// Starts a touch drag. Only one finger is tracked at a time: touches from other devices
        /// are ignored while one is active.
        /// </summary>
        private void CarouselList_PreviewTouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (CarouselLayoutList == null) return;
            if (_activeCarouselTouchId.HasValue && e.TouchDevice.Id != _activeCarouselTouchId.Value)
            {
                return;
            }
            _activeCarouselTouchId = e.TouchDevice.Id;
            _isTouchActive = true;
            // Clearing the mouse flag stops the mouse handlers from also running a drag for the
            // same contact.
            _isMouseDown = false;
            // The touch is captured so moves and the release still arrive if the finger leaves the
            // list. Capture failures are swallowed and the drag continues without capture.
            try { e.TouchDevice.Capture(CarouselLayoutList); } catch { }
            Point pos = e.GetTouchPoint(CarouselLayoutList).Position;
            HandleDragDown(pos);
            e.Handled = true;
        }

        private void CarouselList_PreviewTouchMove(object sender, System.Windows.Input.TouchEventArgs e)
        {
            // Moves only count for the finger that started the drag.
            if (!_isTouchActive || !_activeCarouselTouchId.HasValue || e.TouchDevice.Id != _activeCarouselTouchId.Value || CarouselLayoutList == null) return;
            Point pos = e.GetTouchPoint(CarouselLayoutList).Position;
            HandleDragMove(pos);
            e.Handled = true;
        }

        private void CarouselList_PreviewTouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            // The release is processed even if _activeCarouselTouchId is already null. In that
            // case HandleDragUp returns early when no press was recorded.
            if (_activeCarouselTouchId.HasValue && e.TouchDevice.Id != _activeCarouselTouchId.Value) return;
            if (CarouselLayoutList == null) return;
            Point pos = e.GetTouchPoint(CarouselLayoutList).Position;
            HandleDragUp(pos);
            try { CarouselLayoutList.ReleaseTouchCapture(e.TouchDevice); } catch { }
            // Touch state is cleared last, after HandleDragUp and the capture release, so the
            // mouse guards keep blocking promoted events until the touch is fully finished.
            _activeCarouselTouchId = null;
            _isTouchActive = false;
            e.Handled = true;
        }

        /// <summary>
        /// Mouse version of the drag. Left-button presses only; presses coming from a stylus or
        /// touch device are skipped because those are handled by the touch handlers.
        /// </summary>
        private void CarouselList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Promoted mouse events carry a StylusDevice, and _isTouchActive covers the rest. Both
            // checks prevent a second drag for one physical touch.
            if (_isTouchActive || e.StylusDevice != null || e.LeftButton != MouseButtonState.Pressed) return;
            if (CarouselLayoutList == null) return;
            _isMouseDown = true;
            try { CarouselLayoutList.CaptureMouse(); } catch { }
            Point pos = e.GetPosition(CarouselLayoutList);
            HandleDragDown(pos);
        }

        private void CarouselList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isTouchActive || !_isMouseDown || e.StylusDevice != null || e.LeftButton != MouseButtonState.Pressed) return;
            if (CarouselLayoutList == null) return;
            Point pos = e.GetPosition(CarouselLayoutList);
            HandleDragMove(pos);
        }

        private void CarouselList_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The release is accepted without checking LeftButton, because the button already
            // reads as released in this event.
            if (_isTouchActive || !_isMouseDown || e.StylusDevice != null) return;
            _isMouseDown = false;
            if (CarouselLayoutList == null) return;
            Point pos = e.GetPosition(CarouselLayoutList);
            HandleDragUp(pos);
            // Capture is released after HandleDragUp, so the click hit test uses the position of
            // the release.
            try { CarouselLayoutList.ReleaseMouseCapture(); } catch { }
        }

        /// <summary>
        /// Each wheel notch moves one card, with wrap-around. Scrolling down goes to the next card
        /// and scrolling up to the previous one.
        /// </summary>
        private void CarouselList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (ActiveTemplateCards.Count <= 1) return;

            var now = DateTime.UtcNow;
            // Wheel events within 150 ms of the last accepted one are dropped, so one fast spin
            // does not skip several cards. Dropped events are not marked handled.
            if ((now - _lastWheelTime).TotalMilliseconds < 150)
            {
                return;
            }
            _lastWheelTime = now;

            // A zero delta changes nothing and leaves the event unhandled.
            if (e.Delta < 0)
            {
                int nextIdx = (_currentCarouselIndex + 1) % ActiveTemplateCards.Count;
                AnimateCarouselToIndex(nextIdx, immediate: false);
                e.Handled = true;
            }
            else if (e.Delta > 0)
            {
                int prevIdx = (_currentCarouselIndex - 1 + ActiveTemplateCards.Count) % ActiveTemplateCards.Count;
                AnimateCarouselToIndex(prevIdx, immediate: false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Defers the playback check to Loaded priority, so it runs after the load or visibility
        /// change that triggered it has finished.
        /// </summary>
        private void QueueWelcomeEditorPlayback()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateWelcomeEditorPlayback));
        }

        /// <summary>
        /// Unless the preview is flagged as playing with a video URI set, this shuts the preview
        /// element down completely and collapses it.
        /// </summary>
        private void UpdateWelcomeEditorPlayback()
        {
            if (WelcomeEditorVideo == null)
            {
                return;
            }

            // Playback is left untouched only when both the playing flag and a source URI are
            // present.
            if (_isWelcomeEditorVideoPlaying && _welcomeVideoUri != null)
            {
                return;
            }

            try
            {
                // Release the Windows Media media pipeline entirely when the video is not active.
                // Any active IsVisible / IsLoaded condition can invoke native callbacks after capture
                // resources are freed during booth camera switching / reset.
                WelcomeEditorVideo.Stop();
                // The order is stop, then close the media, then clear the source. The element is
                // collapsed last so it stays out of layout until something sets it up again.
                WelcomeEditorVideo.Close();
                WelcomeEditorVideo.Source = null;
                WelcomeEditorVideo.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Ignore playback state errors during route changes; media element can be in a transient state.
            }
        }

        private void WelcomeEditorVideo_Loaded(object sender, RoutedEventArgs e)
        {
            QueueWelcomeEditorPlayback();
        }

        private void WelcomeEditorVideo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            QueueWelcomeEditorPlayback();
        }

        private void WelcomeEditorVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            UpdateWelcomeEditorPlayback();
        }

        private void WelcomeEditorVideo_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement media)
            {
                // Proactively close the media pipeline when this settings screen unloads.
                // This prevents COM NativeCallback paths from manipulating a torn-down media context.
                media.Close();
                media.Source = null;
            }
        }

        /// <summary>
        /// No retry here. The failure only sets a status message suggesting a different file
        /// format.
        /// </summary>
        private void WelcomeEditorVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            StatusText = "Không mở được video xem trước. Hãy thử video MP4 H.264 hoặc chọn lại tệp.";
        }

        /// <summary>
        /// Routes each dashboard shortcut by the string in the sender's Tag. Most shortcuts open
        /// Settings on a specific admin tab, while Gallery and Backup switch to their own sections.
        /// Unknown tags, or a sender without a string Tag, do nothing.
        /// </summary>
        private void DashboardQuickAction_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string tag))
            {
                return;
            }

            switch (tag)
            {
                // The Settings shortcuts clear all three view flags and pick a tab index: welcome
                // 0, capture 1, beauty 2, sharing 3, print 5. These indices depend on the tab
                // order of EventAdminTabs.
                case WelcomeScreenKey:
                    SelectedNavSection = "Settings";
                    IsEventTemplatesViewActive = false;
                    IsBackupViewActive = false;
                    IsDashboardViewActive = false;
                    if (EventAdminTabs != null) EventAdminTabs.SelectedIndex = 0;
                    break;
                case "Beauty":
                    SelectedNavSection = "Settings";
                    IsEventTemplatesViewActive = false;
                    IsBackupViewActive = false;
                    IsDashboardViewActive = false;
                    if (EventAdminTabs != null) EventAdminTabs.SelectedIndex = 2;
                    break;
                case "Capture":
                    SelectedNavSection = "Settings";
                    IsEventTemplatesViewActive = false;
                    IsBackupViewActive = false;
                    IsDashboardViewActive = false;
                    if (EventAdminTabs != null) EventAdminTabs.SelectedIndex = 1;
                    break;
                case "Sharing":
                    SelectedNavSection = "Settings";
                    IsEventTemplatesViewActive = false;
                    IsBackupViewActive = false;
                    IsDashboardViewActive = false;
                    if (EventAdminTabs != null) EventAdminTabs.SelectedIndex = 3;
                    break;
                case "Print":
                    SelectedNavSection = "Settings";
                    IsEventTemplatesViewActive = false;
                    IsBackupViewActive = false;
                    IsDashboardViewActive = false;
                    if (EventAdminTabs != null) EventAdminTabs.SelectedIndex = 5;
                    break;
                case "Gallery":
                    SelectedNavSection = "Gallery";
                    IsEventTemplatesViewActive = false;
                    // Only the templates flag is cleared here. Other view state is left to
                    // OpenRecentAlbum_Click, which receives the original sender and arguments.
                    OpenRecentAlbum_Click(sender, e);
                    break;
                case "Backup":
                    SelectedNavSection = "Backup";
                    IsEventTemplatesViewActive = false;
                    IsBackupViewActive = true;
                    IsDashboardViewActive = false;
                    // The event list refreshes synchronously. The upload summary runs in the
                    // background without being awaited.
                    RefreshBackupCenterEvents();
                    _ = RefreshUploadSummaryAsync();
                    break;
            }
        }

        /// <summary>
        /// Copies the selected event's guest gallery URL to the clipboard and confirms it in a
        /// message box. With no event selected it only shows an informational prompt.
        /// </summary>
        private void DashboardCopyEventShareLink_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent == null)
            {
                System.Windows.MessageBox.Show("Vui lòng chọn một sự kiện trước khi sao chép liên kết.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The event is captured in a local before the background task starts. Registration
                // then uses this event even if SelectedEvent changes later.
                var evSnap = SelectedEvent;
                // Cloud registration is started but not awaited, and its exceptions are discarded.
                // The link is copied whether or not registration succeeds.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await EventCloudService.RegisterLocalAsync(evSnap.Id, evSnap.Name, evSnap.HideBrandInfo);
                    }
                    catch
                    {
                    }
                });

                var shareUrl = _cloudSyncService.GetGuestShareUrl(SelectedEvent.Id, "gallery");
                // Clipboard.SetText can throw if the clipboard is held by another process. The
                // catch below turns that into an error dialog and no status update.
                Clipboard.SetText(shareUrl);
                StatusText = $"Đã sao chép link chia sẻ sự kiện: {shareUrl}";
                System.Windows.MessageBox.Show($"Đã sao chép link chia sẻ album sự kiện:\n{shareUrl}", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Không thể sao chép liên kết: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows a QR modal for the selected event's guest gallery URL, with a 60 second countdown
        /// value. Registration runs in the background, as in the copy-link handler.
        /// </summary>
        private void DashboardOpenEventQr_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent == null)
            {
                System.Windows.MessageBox.Show("Vui lòng chọn một sự kiện trước khi mở mã QR.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var evSnap = SelectedEvent;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await EventCloudService.RegisterLocalAsync(evSnap.Id, evSnap.Name, evSnap.HideBrandInfo);
                    }
                    catch
                    {
                    }
                });

                var shareUrl = _cloudSyncService.GetGuestShareUrl(SelectedEvent.Id, "gallery");
                QrModalHasConnectionError = false;
                QrModalShareUrl = shareUrl;
                QrModalSessionTitle = $"Album sự kiện • {SelectedEvent.Name}";
                // The QR image is built from the same URL that is shown as text, so scanning it
                // and reading it give the same link.
                QrModalImage = LandaLor.Services.QrCodeService.GenerateQrCode(shareUrl, 12);
                QrModalCountdown = 60;
                // Any earlier countdown timer is stopped before the modal reopens, so an older
                // tick cannot act on this new modal.
                _qrCountdownTimer?.Stop();

                // The backing field is set directly, so the bound properties are raised by hand.
                // Without these calls the modal would not appear or would show stale content.
                _isQrModalOpen = true;
                OnPropertyChanged(nameof(QrModalVisibility));
                OnPropertyChanged(nameof(QrModalImage));
                OnPropertyChanged(nameof(QrModalShareUrl));
                OnPropertyChanged(nameof(QrModalSessionTitle));
                OnPropertyChanged(nameof(QrModalCountdownText));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Không thể tạo mã QR sự kiện: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The breakpoint the dashboard was last laid out for; both start false, the wide layout
        /// the view is declared with, so a wide window rearranges nothing.
        /// </summary>
        private bool _isDashboardUltraNarrow;
        private bool _isDashboardCompactLayout;

        /// <summary>
        /// Adapts the dashboard to the scroll viewer's width at three breakpoints: under 640
        /// ultra-narrow, under 960 compact, under 820 tighter margins. Example: at 700 px the
        /// layout is compact but not ultra-narrow, with 12 px side margins.
        /// </summary>
        private void DashboardScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = e.NewSize.Width;
            if (w <= 0)
            {
                return;
            }

            bool ultraNarrow = w < 640;
            bool compactLayout = w < 960;

            if (DashboardRootStack != null)
            {
                // The margin is applied on every size change. The grid rearrangements below only
                // run when their breakpoint flag actually flips.
                DashboardRootStack.Margin = w < 820 ? new Thickness(12, 10, 12, 12) : new Thickness(20, 12, 20, 12);
            }

            // When ultra-narrow, the KPI grid drops to one column and the hero call-to-action
            // moves under the title, left aligned. Otherwise it sits right aligned in the second
            // column.
            if (_isDashboardUltraNarrow != ultraNarrow)
            {
                _isDashboardUltraNarrow = ultraNarrow;
                if (DashboardKpiGrid != null)
                {
                    DashboardKpiGrid.Columns = ultraNarrow ? 1 : 3;
                }

                if (DashboardHeroTopGrid != null && DashboardHeroCtaWrap != null)
                {
                    if (ultraNarrow)
                    {
                        System.Windows.Controls.Grid.SetColumn(DashboardHeroCtaWrap, 0);
                        System.Windows.Controls.Grid.SetRow(DashboardHeroCtaWrap, 1);
                        DashboardHeroCtaWrap.HorizontalAlignment = HorizontalAlignment.Left;
                        DashboardHeroCtaWrap.Margin = new Thickness(0, 12, 0, 0);
                    }
                    else
                    {
                        System.Windows.Controls.Grid.SetColumn(DashboardHeroCtaWrap, 1);
                        System.Windows.Controls.Grid.SetRow(DashboardHeroCtaWrap, 0);
                        DashboardHeroCtaWrap.HorizontalAlignment = HorizontalAlignment.Right;
                        DashboardHeroCtaWrap.Margin = new Thickness(16, 0, 0, 0);
                    }
                }
            }

            // Both two-column sections switch between side-by-side and stacked together, driven by
            // the same flag.
            if (_isDashboardCompactLayout != compactLayout)
            {
                _isDashboardCompactLayout = compactLayout;
                ApplyResponsiveTwoColumn(DashboardCommandDeckGrid, DashboardCommandLeftCard, DashboardCommandRightCard, compactLayout, leftStar: 1.62, rightStar: 1.0);
                ApplyResponsiveTwoColumn(DashboardInsightsGrid, DashboardActivityCard, DashboardChartCard, compactLayout, leftStar: 1.0, rightStar: 1.0);
            }
        }

        /// <summary>
        /// Rebuilds a grid as two star columns with a 16 px gap, or as one column with the second
        /// card under the first and a 14 px gap. Nothing happens if the grid or either card is
        /// missing.
        /// </summary>
        private static void ApplyResponsiveTwoColumn(
            System.Windows.Controls.Grid? grid,
            FrameworkElement? leftCard,
            FrameworkElement? rightCard,
            bool stackVertically,
            double leftStar,
            double rightStar)
        {
            if (grid == null || leftCard == null || rightCard == null)
            {
                return;
            }

            // Existing definitions are cleared first. Without this, repeated switches would keep
            // adding rows and columns.
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();

            // In stacked mode the star weights are ignored. Both cards size to their content in
            // rows 0 and 2.
            if (stackVertically)
            {
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(14) });
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                System.Windows.Controls.Grid.SetColumn(leftCard, 0);
                System.Windows.Controls.Grid.SetRow(leftCard, 0);
                System.Windows.Controls.Grid.SetColumn(rightCard, 0);
                System.Windows.Controls.Grid.SetRow(rightCard, 2);
                return;
            }

            // Example: the command deck uses 1.62 to 1.0, so after the 16 px gap the left card
            // gets about 62% of the space the right card gets, plus that much again.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(leftStar, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(rightStar, GridUnitType.Star) });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            System.Windows.Controls.Grid.SetColumn(leftCard, 0);
            System.Windows.Controls.Grid.SetRow(leftCard, 0);
            System.Windows.Controls.Grid.SetColumn(rightCard, 2);
            System.Windows.Controls.Grid.SetRow(rightCard, 0);
        }

        /// <summary>
        /// Exposes the stored beauty source image. It is re-notified when split-compare mode
        /// changes, so the bound view refreshes.
        /// </summary>
        public ImageSource? BeautySourceImageDisplay => _beautySourceImage;

        /// <summary>
        /// The text includes the execution provider currently reported by SkinSegmentation.
        /// </summary>
        public string BeautyExecutionProviderText => $"AI {SkinSegmentation.ActiveExecutionProvider} · Retouch Pro v2";

        /// <summary>
        /// Split-compare starts off.
        /// </summary>
        private bool _beautySplitCompareEnabled;

        /// <summary>
        /// Turns split-compare on or off. Only a real change (SetProperty returns true) refreshes
        /// the overlay visibility and the source image binding, then redraws the split visuals.
        /// </summary>
        public bool BeautySplitCompareEnabled
        {
            get => _beautySplitCompareEnabled;
            set
            {
                if (SetProperty(ref _beautySplitCompareEnabled, value))
                {
                    OnPropertyChanged(nameof(BeautySplitOverlayVisibility));
                    OnPropertyChanged(nameof(BeautySourceImageDisplay));
                    UpdateBeautySplitVisuals();
                }
            }
        }

    }
}
