/*
 * Handles live-view housekeeping for the booth. It stops the camera's live view when no screen
 * needs it, plays a short white flash for the shutter, and switches the capturing flag while
 * raising the change notifications of every visibility that depends on it. It also cancels a
 * capture, starts and stops the live-view recording (the file goes onto the session), and lets
 * staff choose the folder where the event's live-view videos are saved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using LandaLor.Services;
using Microsoft.Win32;

namespace LandaLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// REC badge drag state: the flag, and the pointer position and stored offsets taken when
        /// the drag began.
        /// </summary>
        private bool _isDraggingLiveViewRec;
        private Point _liveViewRecDragStartMouse;
        private int _liveViewRecDragStartOffsetX;
        private int _liveViewRecDragStartOffsetY;

        /// <summary>
        /// Close-button drag state, the same four values for the booth's close button.
        /// </summary>
        private bool _isDraggingBoothClose;
        private Point _boothCloseDragStartMouse;
        private int _boothCloseDragStartOffsetX;
        private int _boothCloseDragStartOffsetY;

        /// <summary>
        /// The live-view button's text follows whether a live frame is on screen.
        /// </summary>
        public string LiveViewToggleButtonLabel => LiveViewImage != null ? "Dừng live view" : "Xem live view";

        private async Task StopLiveViewIfBackgroundAsync()
        {
            try
            {
                // Live view keeps running during a capture, on the booth and frame-selection
                // screens, and on admin tabs 1 and 2 while the event admin screen is shown.
                if (IsBeautyCapturing || _activeScreen == BoothScreenKey || _activeScreen == TemplateSelectionScreenKey)
                {
                    return;
                }

                if (_activeScreen == EventAdminScreenKey &&
                    EventAdminTabs != null &&
                    (EventAdminTabs.SelectedIndex == 1 || EventAdminTabs.SelectedIndex == 2))
                {
                    return;
                }

                // The buffers are cleared with true whether or not a camera exists. Any exception
                // is swallowed, so a caller awaiting this task never sees a failure.
                if (_camera != null)
                {
                    await _camera.StopLiveViewAsync(CancellationToken.None);
                }
                ClearLiveViewBuffers(true);
            }
            catch
            {
            }
        }

        private void TriggerShutterFlash()
        {
            try
            {
                if (WhiteFlashBorder != null)
                {
                    // Opacity jumps to 0.65 and fades to 0 over 150 ms. A new flash replaces one
                    // that is still running.
                    var flash = new DoubleAnimation(0.65, 0d, TimeSpan.FromMilliseconds(150));
                    WhiteFlashBorder.BeginAnimation(UIElement.OpacityProperty, flash);
                }
            }
            catch
            {
            }
        }

        private void SetCapturing(bool isCapturing)
        {
            // Returning early on an unchanged value avoids raising the full set of notifications
            // for nothing.
            if (_isCapturing == isCapturing)
            {
                return;
            }

            _isCapturing = isCapturing;
            OnPropertyChanged(nameof(BoothLiveOverlayVisibility));
            OnPropertyChanged(nameof(BoothCancelButtonVisibility));
            OnPropertyChanged(nameof(BoothManualRecordButtonVisibility));
            OnPropertyChanged(nameof(BoothRecordIdleVisibility));
            OnPropertyChanged(nameof(BoothRecordActiveVisibility));
            OnPropertyChanged(nameof(BoothEmergencyBackVisibility));
            OnPropertyChanged(nameof(IntermediateCapturePreviewVisibility));
            OnPropertyChanged(nameof(LiveViewMaskVisibility));
            OnPropertyChanged(nameof(BoothLiveViewPreviewPromptVisibility));
            NotifyLiveSharingVisibilities();
        }

        private void CancelLiveCapture_Click(object sender, RoutedEventArgs e)
        {
            // Stopping and saving the recording is started but not awaited, so escape handling
            // runs at once while the video is still being written.
            _ = StopLiveViewRecordingAndSaveAsync();
            HandleBoothEscapeKey();
        }

        /// <summary>
        /// The booth's record button and PageUp: a running recording is stopped and kept with the
        /// session; otherwise recording starts with the event's folder, quality and mirror
        /// settings, as the automatic start does.
        /// </summary>
        private void ToggleLiveViewRecord_Click(object sender, RoutedEventArgs e)
        {
            if (LiveViewRecorderService.Current.IsRecording)
            {
                _ = StopLiveViewRecordingAndSaveAsync();
                return;
            }

            if (SelectedEvent == null)
            {
                return;
            }

            bool mirrorRecording = SelectedEvent.LiveViewRecordMirror && SelectedEvent.MirrorLiveView;
            LiveViewRecorderService.Current.StartRecording(SelectedEvent.LiveViewRecordDirectory, _currentSession?.SessionId, SelectedEvent.LiveViewRecordQuality, mirrorRecording);
        }

        /// <summary>
        /// Stops the recording and attaches the saved file to the current session through
        /// FlushLiveViewRecordingToEvent. That work runs in the background, so callers never wait
        /// for the encoder to finish the file.
        /// </summary>
        private Task StopLiveViewRecordingAndSaveAsync()
        {
            FlushLiveViewRecordingToEvent(_currentSession);
            return Task.CompletedTask;
        }

        private void BrowseLiveViewRecordDirectory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFolderDialog
                {
                    Title = "Chọn thư mục lưu video Live View",
                    InitialDirectory = SelectedEvent?.LiveViewRecordDirectory
                };

                // The folder is stored and events are saved only when the dialog returns true, a
                // non-blank folder was chosen and an event is selected. Otherwise nothing changes.
                if (dialog.ShowDialog() == true &&
                    !string.IsNullOrWhiteSpace(dialog.FolderName) &&
                    SelectedEvent != null)
                {
                    SelectedEvent.LiveViewRecordDirectory = dialog.FolderName;
                    SaveEvents();
                }
            }
            catch (Exception ex)
            {
                // Dialog errors are shown to staff as a camera notice rather than thrown.
                ShowCameraNotice("Không thể chọn thư mục: " + ex.Message, true);
            }
        }
    }
}
