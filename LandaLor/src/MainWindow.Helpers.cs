/*
 * Backs part of the kiosk window. It formats the self-service countdown and notifies bindings,
 * matches templates and printers ignoring case, and swaps every CustomImagePath in a JSON tree for
 * an uploaded path. It also sizes the welcome editor's handle and corner adorners and posts video
 * progress text to the UI thread. ShouldHideBrandInfo answers from SelectedEvent when it can;
 * otherwise it does a short synchronous dispatcher lookup over _allEvents with a 250 ms limit, and
 * falls back to SelectedEvent if that lookup fails. The helpers read shared window state such as
 * _currentSession, _welcomeHandlesFlippedAbove, the capture flags and the trigger completion
 * sources, so that state must already be set up before they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor
{
    public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Renders SelfRemaining as MM:SS. Timeout.InfiniteTimeSpan is -1 ms, so it already fails
        /// the zero test and, like any zero or negative value, shows 00:00. The countdown is made
        /// visible in both branches.
        /// </summary>
        private void UpdateSelfSessionCountdownUi()
        {
            TimeSpan selfRemaining = SelfRemaining;
            if (selfRemaining == Timeout.InfiniteTimeSpan || selfRemaining <= TimeSpan.Zero)
            {
                SelfSessionRemainingText = "00:00";
                SelfSessionCountdownVisibility = Visibility.Visible;
            }
            else
            {
                // Truncates TotalMinutes so minutes past 59 keep counting instead of rolling into
                // hours. For example, 1 h 5 min 7 s prints 65:07 and 59.9 s prints 00:59. D2 is
                // only a minimum width, so 125 minutes prints three digits.
                int num = (int)selfRemaining.TotalMinutes;
                SelfSessionRemainingText = $"{num:D2}:{selfRemaining.Seconds:D2}";
                SelfSessionCountdownVisibility = Visibility.Visible;
            }

            // Raises both notifications on every call, even when the text did not change.
            OnPropertyChanged("SelfSessionRemainingText");
            OnPropertyChanged("SelfSessionCountdownVisibility");
        }

        /// <summary>
        /// A card with no Template yields a null id, and string.Equals treats two nulls as equal.
        /// Such a card therefore counts as current only when the session's TemplateId is also null.
        /// _currentSession must not be null.
        /// </summary>
        private bool IsCurrentTemplateCard(TemplateCard c)
        {
            string id = c.Template?.Id;
            return string.Equals(id, _currentSession.TemplateId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same case-insensitive id test as for cards, but t itself must not be null.
        /// </summary>
        private bool IsCurrentTemplate(TemplateDefinition t)
        {
            return string.Equals(t.Id, _currentSession.TemplateId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Skips blank names, names already in the list ignoring case, and names that
        /// PrinterService.AreSamePrinterModel pairs with an existing entry. Accepted names go in at
        /// index 0, so the last one added ends up first. If A, B and C are added in that order, the
        /// list reads C, B, A.
        /// </summary>
        private static void AddPrinterCandidate(string name, List<string> list)
        {
            if (!string.IsNullOrWhiteSpace(name) && !list.Any((string p) => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) && !list.Any((string p) => PrinterService.AreSamePrinterModel(p, name)))
            {
                list.Insert(0, name);
            }
        }

        /// <summary>
        /// Walks the tree depth first and replaces each non-blank string CustomImagePath with the
        /// path that UploadSharingDefaultAssetAsync returns. Each upload is awaited before the next
        /// node is visited, so uploads run one at a time in document order. Null nodes and plain
        /// values match neither branch and return at once.
        /// </summary>
        internal static async Task UploadCustomImagePathsAsync(JsonNode node)
        {
            if (node is JsonObject jsonObject)
            {
                if (jsonObject.TryGetPropertyValue("CustomImagePath", out var value) && value != null)
                {
                    // A value that is not a string, such as a number or a nested object, yields an
                    // empty string. The property is then left unchanged, and a nested object is
                    // still walked by the loop below.
                    string text = (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var value2)) ? value2 : "";
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        string uploadedPath = await UploadSharingDefaultAssetAsync(text);
                        // The property is replaced before the loop below starts enumerating this
                        // object. The new string node has no children, so visiting it again does
                        // nothing.
                        jsonObject["CustomImagePath"] = uploadedPath;
                    }
                }

                // ToList takes a snapshot of the properties, so the loop walks a fixed set of
                // children while the awaits inside it run.
                foreach (KeyValuePair<string, JsonNode> kv in jsonObject.ToList())
                {
                    await UploadCustomImagePathsAsync(kv.Value);
                }
            }
            else if (node is JsonArray source)
            {
                // Recursion only changes properties inside child objects and never the array's own
                // items, so enumerating the array directly is fine here.
                foreach (JsonNode child in source)
                {
                    await UploadCustomImagePathsAsync(child);
                }
            }
        }

        /// <summary>
        /// Sizes one handle group. The group takes groupW by handlesH with a right margin, the knob
        /// becomes a groupW square, and the circle becomes a circleSize square. Each argument may
        /// be null and is skipped if so.
        /// </summary>
        private void LayoutWelcomeHandleGroup(Grid grp, Border stem, Grid knob, Border circle, double rightMargin, double circleSize, double circleStroke, bool showStems, double groupW, double handlesH)
        {
            if (grp != null)
            {
                grp.Width = groupW;
                grp.Height = handlesH;
                grp.Margin = new Thickness(0.0, 0.0, rightMargin, 0.0);
            }

            if (stem != null)
            {
                stem.Visibility = ((!showStems) ? Visibility.Collapsed : Visibility.Visible);
                // The stem and knob alignments depend on _welcomeHandlesFlippedAbove and are
                // always opposite, so the two sit at opposite ends of the group in both
                // orientations.
                stem.VerticalAlignment = ((!_welcomeHandlesFlippedAbove) ? VerticalAlignment.Top : VerticalAlignment.Bottom);
            }

            if (knob != null)
            {
                knob.Width = groupW;
                knob.Height = groupW;
                knob.VerticalAlignment = ((!_welcomeHandlesFlippedAbove) ? VerticalAlignment.Bottom : VerticalAlignment.Top);
            }

            if (circle != null)
            {
                circle.Width = circleSize;
                circle.Height = circleSize;
                // A corner radius of half the size turns the square into a full circle. For
                // example, circleSize 24 gives radius 12.
                circle.CornerRadius = new CornerRadius(circleSize / 2.0);
                circle.BorderThickness = new Thickness(circleStroke);
            }
        }

        /// <summary>
        /// Makes a square hit area of hitSize and applies outerOffset only on the two sides the
        /// corner touches. Top-left gets (outerOffset, outerOffset, 0, 0) and bottom-right gets (0,
        /// 0, outerOffset, outerOffset). A null corner returns early, so its dot is not sized
        /// either.
        /// </summary>
        private void LayoutWelcomeCorner(Grid corner, Border dot, bool isLeft, bool isTop, Visibility cornerVis, double hitSize, double dotSize, double dotStroke, double outerOffset)
        {
            if (corner == null)
            {
                return;
            }
            corner.Visibility = cornerVis;
            corner.Width = hitSize;
            corner.Height = hitSize;
            corner.Margin = new Thickness(
                isLeft ? outerOffset : 0.0,
                isTop ? outerOffset : 0.0,
                isLeft ? 0.0 : outerOffset,
                isTop ? 0.0 : outerOffset);
            if (dot != null)
            {
                dot.Width = dotSize;
                dot.Height = dotSize;
                // Half the size as the radius makes the dot round, the same way as the handle
                // circle.
                dot.CornerRadius = new CornerRadius(dotSize / 2.0);
                dot.BorderThickness = new Thickness(dotStroke);
            }
        }

        /// <summary>
        /// This may be called from a worker thread. BeginInvoke queues the text update on the UI
        /// thread without blocking the caller, and nothing is queued once the dispatcher has begun
        /// shutting down. The {pct:0} format rounds to a whole percent, so 42.6 shows 43%.
        /// </summary>
        private void ReportWelcomeVideoOptimizeProgress(double pct)
        {
            if (!base.Dispatcher.HasShutdownStarted && !base.Dispatcher.HasShutdownFinished)
            {
                base.Dispatcher.BeginInvoke((Action)delegate
                {
                    WelcomeVideoOptimizeProgressText = $"Đang tối ưu video sang 1080p H.264... {pct:0}%";
                });
            }
        }

        private bool ShouldHideBrandInfo(string eventId)
        {
            EventDefinition selectedEvent = SelectedEvent;
            // Answers directly from SelectedEvent when its id matches ignoring case, which avoids
            // any dispatcher call.
            if (selectedEvent != null && string.Equals(selectedEvent.Id, eventId, StringComparison.OrdinalIgnoreCase))
            {
                return selectedEvent.HideBrandInfo;
            }

            try
            {
                if (!base.Dispatcher.HasShutdownStarted && !base.Dispatcher.HasShutdownFinished)
                {
                    // Otherwise searches _allEvents on the UI thread at Send priority with a 250
                    // ms limit. An id that is not found falls back to the selected event's flag,
                    // and then to false.
                    return base.Dispatcher.Invoke(() => _allEvents.FirstOrDefault((EventDefinition ev) => string.Equals(ev.Id, eventId, StringComparison.OrdinalIgnoreCase))?.HideBrandInfo ?? (SelectedEvent?.HideBrandInfo ?? false), DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromMilliseconds(250.0));
                }
            }
            catch
            {
            }

            // Reached when the dispatcher is shutting down or when Invoke threw, since the empty
            // catch swallows the exception. The answer then comes from the selected event even if
            // its id differs, or is false when no event is selected.
            if (selectedEvent == null)
            {
                return false;
            }
            return selectedEvent.HideBrandInfo;
        }

        private void CancelManualTrigger()
        {
            // TrySetCanceled leaves an already completed source unchanged, so repeated calls are
            // allowed. Anything awaiting the task sees a cancellation.
            _manualTriggerTcs.TrySetCanceled();
        }

        private void CancelPreviewTrigger()
        {
            _previewTriggerTcs.TrySetCanceled();
        }

        /// <summary>
        /// Returns true when either an Esc retake or a capture exit has been requested.
        /// </summary>
        private bool IsCaptureAbortRequested()
        {
            if (!_isEscRetakeRequested)
            {
                return _exitCaptureRequested;
            }
            return true;
        }

        private bool IsInstantCaptureRequested()
        {
            return _instantCaptureRequested;
        }

        /// <summary>
        /// Builds a font-size-12 wrapping hint with an 18-unit line height and 5 units of bottom
        /// spacing. colorHex is parsed by ColorConverter, so a string it cannot read throws here
        /// instead of falling back to the default colour.
        /// </summary>
        internal static TextBlock CreateHintTextBlock(string text, string colorHex = "#475569")
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = text;
            textBlock.FontSize = 12.0;
            textBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
            textBlock.LineHeight = 18.0;

            return textBlock;
        }
    }
}
