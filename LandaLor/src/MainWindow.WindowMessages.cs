/*
 * Drives the guest-facing flow. The welcome screen loops a video or rotates slides, and a guest
 * then picks a frame and moves to the booth screen, where live view is started and the smart
 * capture workflow runs. SetActiveScreen is the one place where a screen change resets live state,
 * notifies visibilities, syncs the navigation route, refreshes the license and starts or stops
 * welcome media. Leaving the guest screens stores a background live-view stop in
 * _backgroundLiveViewStop, and the next booth start awaits it before starting the camera. The file
 * also covers a staff text prompt, creating a new session with a pregenerated share QR, mode
 * selection and the kiosk full-screen toggle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandaLor.Navigation;
using LandaLor.Services;

namespace LandaLor
{
    public partial class MainWindow
    {
        private async void ContinueFromTemplateSelection_Click(object sender, RoutedEventArgs e)
        {
            // Repeated taps are ignored while a booth start is being prepared or a capture runs.
            // _isPreparingBooth is set below and cleared in finally.
            if (_isPreparingBooth || _isCapturing)
            {
                return;
            }

            if (SelectedTemplateCard == null)
            {
                MessageBox.Show("Vui lòng chọn một khung ảnh trước.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A connection on either `_sonyCamera` or `_cameraSnapshot` counts. If webcam
            // enumeration throws, it is treated as having no webcam.
            var hasSonyCamera = _sonyCamera.IsConnected || _cameraSnapshot.IsConnected;
            var hasWebcam = false;
            try
            {
                hasWebcam = WebcamCameraAdapter.GetAvailableWebcamNames().Count > 0;
            }
            catch
            {
            }

            // When the webcam is the chosen device, a webcam is required. Otherwise either kind of
            // device is enough to continue.
            if (IsWebcamCameraSelected)
            {
                if (!hasWebcam)
                {
                    MessageBox.Show("Chưa tìm thấy thiết bị Webcam nào.\nVui lòng cắm Webcam hoặc chọn máy ảnh Sony trong Cài đặt trước khi chụp.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else if (!hasSonyCamera && !hasWebcam)
            {
                MessageBox.Show("Chưa kết nối máy ảnh Sony hoặc Webcam.\nVui lòng kiểm tra dây cáp USB máy ảnh trước khi bắt đầu chụp.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isPreparingBooth = true;
            try
            {
                var template = SelectedTemplateCard.Template;
                SelectedTemplate = template;
                StopScrollAnimation();
                // The session generation counter is bumped atomically, and pending filter work is
                // cancelled, before the previous guest's images and slots are cleared.
                Interlocked.Increment(ref _sessionGeneration);
                CancelPendingFilterEffect();
                _filterIntensityDebounceTimer.Stop();
                ClearLiveViewBuffers(true);
                PreviewImage = null;
                _originalCompositeBitmap = null;
                _photosOnlyCompositeBitmap = null;
                _frameOverlayBitmap = null;
                CaptureSlotItems.Clear();
                _isPhotoSelecting = false;
                _isFilterSelecting = false;
                _capturePresentation.ShowLive();
                WorkflowStage = "";
                WorkflowStageDetail = "";
                // Passing true keeps the current LiveViewImage on screen instead of blanking it
                // during the switch.
                SetActiveScreen(BoothScreenKey, true);
                StatusText = "Khách đã chọn khung '" + template.Name + "'.";

                // Any background stop started by an earlier screen change must finish before live
                // view is started here. The screen is checked again because the guest may have
                // left the booth while this awaited.
                await _backgroundLiveViewStop;
                if (_activeScreen != BoothScreenKey)
                {
                    return;
                }

                // On failure the guest is sent back to frame selection after the warning.
                if (!await EnsureSonyLiveViewForBoothAsync(false))
                {
                    MessageBox.Show("Không thể khởi động kết nối máy ảnh.\nVui lòng kiểm tra kết nối USB hoặc bật tính năng PC Remote trên máy ảnh.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetActiveScreen(TemplateSelectionScreenKey, false);
                    return;
                }

                await RunSmartCaptureWorkflowAsync(true);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // On every path the preparing flag is released. If the screen has moved away from
                // the booth and frame selection, a background live-view stop is started and stored
                // for the next start to await.
                _firstBoothFrame = null;
                _isPreparingBooth = false;
                if (_activeScreen != BoothScreenKey && _activeScreen != TemplateSelectionScreenKey)
                {
                    _backgroundLiveViewStop = StopLiveViewIfBackgroundAsync();
                }
            }
        }

        private void WelcomeVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // When the welcome screen is no longer active, the player is hidden or no video is
            // configured, the clip that ended is unloaded rather than looped.
            if (_activeScreen != WelcomeScreenKey || WelcomeVideo.Visibility != Visibility.Visible || _welcomeVideoUri == null)
            {
                try
                {
                    WelcomeVideo.Stop();
                    WelcomeVideo.Close();
                    WelcomeVideo.Source = null;
                    WelcomeVideo.Visibility = Visibility.Collapsed;
                }
                catch
                {
                }
                return;
            }

            try
            {
                // The loop restarts from 1 ms. If seeking or playing throws, Stop followed by Play
                // is tried, which also restarts from the beginning.
                WelcomeVideo.Position = TimeSpan.FromMilliseconds(1);
                WelcomeVideo.Play();
            }
            catch
            {
                try
                {
                    WelcomeVideo.Stop();
                    WelcomeVideo.Play();
                }
                catch
                {
                }
            }
        }

        private void WelcomeVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                WelcomeVideo.Stop();
                WelcomeVideo.Close();
                WelcomeVideo.Source = null;
            }
            catch
            {
            }
            // Collapsing the player happens outside the try, so the failed player is hidden even
            // when unloading throws.
            WelcomeVideo.Visibility = Visibility.Collapsed;
            StatusText = "Không phát được video nền welcome. App sẽ dùng ảnh/slideshow nếu có.";
        }

        /// <summary>
        /// True while an event is selected and one of the three guest screens is shown.
        /// SetActiveScreen compares this value before and after a change.
        /// </summary>
        private bool IsBoothRunningOnCloud =>
            SelectedEvent != null &&
            (_activeScreen == WelcomeScreenKey || _activeScreen == TemplateSelectionScreenKey || _activeScreen == BoothScreenKey);

        public void SetActiveScreen(string screen, bool preserveLiveFrame = false)
        {
            // Selecting the current screen again is a no-op, so none of the resets below run.
            if (_activeScreen == screen)
            {
                return;
            }

            _capturePresentation.ShowLive();
            if (!preserveLiveFrame)
            {
                LiveViewImage = null;
            }

            // This must be read before _activeScreen is assigned, because the property depends on
            // it.
            var wasRunningOnCloud = IsBoothRunningOnCloud;
            _activeScreen = screen;
            ResetGuestIdleTimer();
            if (_activeScreen != EventAdminScreenKey)
            {
                StopWelcomeEditorPreviewVideo();
            }
            if (wasRunningOnCloud != IsBoothRunningOnCloud)
            {
                // Only a change in the running state triggers a refresh, which gets the event id
                // and the new state. The returned task is not awaited.
                LicenseService.Current.RefreshAsync(SelectedEvent?.Id, IsBoothRunningOnCloud);
            }

            // The route must follow the new screen before the visibility notifications, so both
            // reflect the same state.
            SyncNavigationWithLegacyScreen(screen);
            OnPropertyChanged(nameof(EventMenuVisibility));
            OnPropertyChanged(nameof(EventAdminVisibility));
            OnPropertyChanged(nameof(WelcomeScreenVisibility));
            OnPropertyChanged(nameof(TemplateSelectionVisibility));
            OnPropertyChanged(nameof(BoothScreenVisibility));
            OnPropertyChanged(nameof(PhotoLayoutEditorVisibility));
            OnPropertyChanged(nameof(BoothLiveOverlayVisibility));
            OnPropertyChanged(nameof(BoothManualRecordButtonVisibility));
            OnPropertyChanged(nameof(BoothRecordIdleVisibility));
            OnPropertyChanged(nameof(BoothRecordActiveVisibility));
            OnPropertyChanged(nameof(CameraNoticeVisibility));
            OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
            NotifyLiveSharingVisibilities();

            // Entering event admin with a template loads it into the builder. The welcome media is
            // also reloaded there for the editor preview.
            if (_activeScreen == EventAdminScreenKey && SelectedTemplate != null)
            {
                LoadTemplateIntoBuilder(SelectedTemplate);
            }

            if (_activeScreen == WelcomeScreenKey)
            {
                StartWelcomeMedia();
            }
            else
            {
                StopWelcomeMedia();
                if (_activeScreen == EventAdminScreenKey)
                {
                    LoadWelcomeMedia();
                    QueueWelcomeEditorPlayback();
                }
            }

            if (_activeScreen == TemplateSelectionScreenKey)
            {
                // The carousel move is queued at Loaded priority so it runs after layout. It
                // centres the selected card, or the first card if none is selected or the selected
                // one is no longer in the list.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    EnsureCarouselTransform();
                    if (ActiveTemplateCards.Count > 0)
                    {
                        var index = SelectedTemplateCard == null ? 0 : ActiveTemplateCards.IndexOf(SelectedTemplateCard);
                        if (index < 0)
                        {
                            index = 0;
                        }
                        AnimateCarouselToIndex(index, true);
                    }
                }));
            }

            // Leaving for any other screen starts the conditional live-view stop. The task is kept
            // so the next booth start can await it.
            if (_activeScreen != BoothScreenKey && _activeScreen != TemplateSelectionScreenKey)
            {
                _backgroundLiveViewStop = StopLiveViewIfBackgroundAsync();
            }
        }

        private void SyncNavigationWithLegacyScreen(string screen)
        {
            var eventId = SelectedEvent?.Id;
            // The three guest screens share the Live route, and the legacy admin and layout editor
            // screens open the Layout design section. Unknown keys fall back to the events list.
            var route = screen switch
            {
                EventMenuScreenKey => AppRoute.Events(),
                EventAdminScreenKey => AppRoute.EventOverview(eventId),
                WelcomeScreenKey or TemplateSelectionScreenKey or BoothScreenKey => AppRoute.Live(eventId),
                LegacyAdminScreenKey or PhotoLayoutEditorScreenKey => AppRoute.Design(eventId, DesignSectionKey.Layout),
                _ => AppRoute.Events()
            };
            Navigation.Navigate(route);
        }

        private void StartWelcomeMedia()
        {
            if (_activeScreen != WelcomeScreenKey)
            {
                return;
            }

            // A configured video takes priority. If setting it up throws, the player is hidden.
            if (_welcomeVideoUri != null)
            {
                try
                {
                    WelcomeVideo.Source = _welcomeVideoUri;
                    WelcomeVideo.Visibility = Visibility.Visible;
                    WelcomeVideo.Position = TimeSpan.Zero;
                    WelcomeVideo.Play();
                }
                catch
                {
                    WelcomeVideo.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                WelcomeVideo.Visibility = Visibility.Collapsed;
            }

            // Slides rotate on the timer only when there is more than one slide and no video is
            // configured.
            if (_welcomeSlides.Count > 1 && _welcomeVideoUri == null)
            {
                _welcomeSlideTimer.Start();
            }
        }

        private void StopWelcomeMedia()
        {
            _welcomeSlideTimer.Stop();
            try
            {
                WelcomeVideo.Stop();
                WelcomeVideo.Close();
                WelcomeVideo.Source = null;
                WelcomeVideo.Visibility = Visibility.Collapsed;
            }
            catch
            {
            }

            try
            {
                // The editor preview player is left running while the event admin screen is
                // active.
                if (WelcomeEditorVideo != null && _activeScreen != EventAdminScreenKey)
                {
                    WelcomeEditorVideo.Stop();
                    WelcomeEditorVideo.Close();
                    WelcomeEditorVideo.Source = null;
                    WelcomeEditorVideo.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }

        private void AdvanceWelcomeSlide()
        {
            if (_activeScreen != WelcomeScreenKey || _welcomeSlides.Count == 0)
            {
                return;
            }

            // The index wraps to the first slide after the last one. With 3 slides, index 2
            // becomes 0.
            _welcomeSlideIndex = (_welcomeSlideIndex + 1) % _welcomeSlides.Count;
            WelcomeBackgroundImage = LoadBitmap(_welcomeSlides[_welcomeSlideIndex], 1920);
        }

        private static bool IsInsideButton(object originalSource)
        {
            // Walks up the visual tree from the event source. It returns true as soon as the
            // source or an ancestor is a Button, and false when the source is not a
            // DependencyObject or the root is reached.
            var current = originalSource as DependencyObject;
            while (current != null)
            {
                if (current is Button)
                {
                    return true;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Builds a modal dialog in code and blocks until it closes. It returns the entered text on
        /// OK or Enter, and null on cancel or when the window is closed. Empty input returns an
        /// empty string, not null.
        /// </summary>
        private string PromptForText(string title, string message, string initialValue, bool isPassword = false)
        {
            string result = null;
            var dialog = new Window
            {
                Owner = this,
                Title = title,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Background = new SolidColorBrush(Color.FromRgb(35, 35, 35)),
                Topmost = true
            };

            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            TextBox textBox = null;
            PasswordBox passwordBox = null;
            // Only one of textBox and passwordBox is created, and isPassword decides which one the
            // OK handler reads.
            Control input;
            if (isPassword)
            {
                passwordBox = new PasswordBox
                {
                    Password = initialValue,
                    MinHeight = 42,
                    FontSize = 18,
                    Padding = new Thickness(10, 6, 10, 6)
                };
                input = passwordBox;
            }
            else
            {
                textBox = new TextBox
                {
                    Text = initialValue,
                    MinHeight = 42,
                    FontSize = 18,
                    Padding = new Thickness(10, 6, 10, 6)
                };
                input = textBox;
            }
            panel.Children.Add(input);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };

            var cancelButton = new Button
            {
                Content = "Huỷ",
                MinWidth = 96,
                Margin = new Thickness(0, 0, 10, 0)
            };
            cancelButton.Click += (_, _) =>
            {
                dialog.DialogResult = false;
                dialog.Close();
            };

            var okButton = new Button
            {
                Content = "OK",
                MinWidth = 116,
                Background = new SolidColorBrush(Color.FromRgb(143, 230, 220)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(87, 184, 175)),
                Foreground = new SolidColorBrush(Color.FromRgb(23, 59, 66))
            };
            okButton.Click += (_, _) =>
            {
                result = isPassword ? passwordBox.Password : textBox.Text;
                dialog.DialogResult = true;
                dialog.Close();
            };

            // Pressing Enter in the input raises the OK button's Click, so it runs the same
            // handler as clicking the button.
            input.KeyDown += (_, args) =>
            {
                if (args.Key == Key.Enter)
                {
                    okButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            };

            buttons.Children.Add(cancelButton);
            buttons.Children.Add(okButton);
            panel.Children.Add(buttons);
            dialog.Content = panel;
            // Focus is set once the dialog has loaded. For plain text the initial value is
            // selected, so typing replaces it.
            dialog.Loaded += (_, _) =>
            {
                input.Focus();
                textBox?.SelectAll();
            };

            dialog.ShowDialog();
            return result;
        }

        private async void StartSession_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckLicense())
            {
                return;
            }

            if (SelectedTemplate == null)
            {
                MessageBox.Show("Vui lòng chọn khung ảnh trước.");
                return;
            }

            // The session is created after the live-view attempt whatever that attempt returns.
            await EnsureSonyLiveViewForBoothAsync(true);
            StartNewSession();
        }

        private void StartNewSession()
        {
            if (SelectedTemplate == null)
            {
                return;
            }

            // Resets all per-guest state: both generation counters, pending filter work, photos,
            // slots, the QR and print modals, the raw photo lists, previews and the countdown. It
            // then notifies the visibilities that depend on that state.
            ConfigureSessionRoot();
            Interlocked.Increment(ref _sessionGeneration);
            Interlocked.Increment(ref _shotAttemptGeneration);
            CancelPendingFilterEffect();
            _filterIntensityDebounceTimer.Stop();
            Photos.Clear();
            CaptureSlotItems.Clear();
            _isPhotoSelecting = false;
            _isFilterSelecting = false;
            _qrCountdownTimer?.Stop();
            _isQrModalOpen = false;
            PrintQuantityModalVisibility = Visibility.Collapsed;
            FilterOverlayPanelVisibility = Visibility.Collapsed;
            IsSessionRawPhotosModalOpen = false;
            IsRawPhotoZoomed = false;
            SessionRawPhotos.Clear();
            SessionFirstRawThumbnail = null;
            PreviewImage = null;
            _originalCompositeBitmap = null;
            _photosOnlyCompositeBitmap = null;
            _frameOverlayBitmap = null;
            CountdownText = "";
            _lastCompositePath = null;
            OnPropertyChanged(nameof(QrModalVisibility));
            OnPropertyChanged(nameof(BoothPhotoSelectionVisibility));
            OnPropertyChanged(nameof(BoothFilterSelectionVisibility));
            OnPropertyChanged(nameof(BoothReviewActionsVisibility));
            // The photo effect goes back to the account default, or Normal, for every new guest.
            SelectedPhotoEffect = GetAccountDefaultOrNormalEffect();

            // Without a selected event, the session is stored under default_event and the printer
            // index falls back to 0.
            var eventId = SelectedEvent?.Id ?? "default_event";
            _currentSession = _sessionStore.Create(CurrentEventName, SelectedTemplate, eventId);
            _currentSession.EventId = eventId;
            _currentSession.EventName = CurrentEventName;
            _currentSession.EventKind = SelectedEvent?.EventKind ?? "Sự kiện cưới";
            _currentSession.PrinterIndex = SelectedTemplate?.PrinterIndex ?? 0;
            _currentSession.PaperSize = SelectedTemplate?.OutputKind;
            _pregeneratedQrBitmap = null;

            try
            {
                // The share URL is computed on the UI thread. The QR bitmap is built on a
                // thread-pool task and frozen so the UI thread can use it. The task is not
                // awaited, so _pregeneratedQrBitmap stays null until the task finishes, and any
                // failure leaves it null.
                _pregeneratedShareUrl = _cloudSyncService.GetGuestShareUrl(eventId, _currentSession.SessionId);
                var urlToEncode = _pregeneratedShareUrl;
                Task.Run(() =>
                {
                    try
                    {
                        BitmapSource qrBitmap = QrCodeService.GenerateQrCode(urlToEncode, 12);
                        if (qrBitmap.CanFreeze)
                        {
                            qrBitmap.Freeze();
                        }
                        _pregeneratedQrBitmap = qrBitmap;
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }

            OnPropertyChanged(nameof(SessionTitle));
            OnPropertyChanged(nameof(SessionUrl));
            OnPropertyChanged(nameof(CaptureProgress));
            WorkflowStage = "";
            WorkflowStageDetail = "";
            // The shot count is RequiredPhotos plus ExtraShots. For example, 4 + 2 gives 6.
            StatusText = $"Đã tạo lượt chụp mới. Cần {SelectedTemplate.RequiredPhotos + SelectedTemplate.ExtraShots} tấm nếu dùng luồng thông minh.";
        }

        private void SelectMode_Click(object sender, RoutedEventArgs e)
        {
            // The mode key comes from the element's Tag. Only Photo, compared ignoring case, gets
            // the ready message, and every other mode gets the not-yet-exported note.
            if (sender is not FrameworkElement element || element.Tag is not string mode)
            {
                return;
            }

            var displayName = GetModeDisplayName(mode);
            SelectedMode = displayName;
            WorkflowStage = displayName;
            WorkflowStageDetail = mode.Equals("Photo", StringComparison.OrdinalIgnoreCase)
                ? "Chế độ chụp ảnh đã sẵn sàng trong bản beta này."
                : displayName + " đã có trên giao diện để giữ đúng flow booth; phần xuất file sẽ nối sau khi luồng in ảnh ổn định.";
            StatusText = "Đã chọn " + displayName + ".";
        }

        /// <summary>
        /// The window state to return to when kiosk mode ends.
        /// </summary>
        private WindowState _previousWindowState;

        /// <summary>
        /// Puts the window into kiosk mode (borderless, maximized, topmost) or back to a normal
        /// window, the two states ToggleKiosk_Click switches between. A window already borderless
        /// stays as it is, so the state to return to is kept.
        /// </summary>
        public void SetWindowMode(bool kiosk)
        {
            if (kiosk && WindowStyle == WindowStyle.None) { _isKioskMode = true; return; }
            _isKioskMode = !kiosk;
            ToggleKiosk_Click(this, new RoutedEventArgs());
        }

        private void ToggleKiosk_Click(object sender, RoutedEventArgs e)
        {
            _isKioskMode = !_isKioskMode;
            if (_isKioskMode)
            {
                // A minimized window is remembered as Normal, so leaving kiosk mode never restores
                // it to minimized.
                _previousWindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                Topmost = true;
                StatusText = "Đã bật chế độ toàn màn hình cho booth.";
            }
            else
            {
                // Topmost is cleared first, so the restored window stops covering other windows
                // before its border comes back.
                Topmost = false;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                WindowState = _previousWindowState;
                StatusText = "Đã thoát chế độ toàn màn hình.";
            }
            // The toggle button's label depends on _isKioskMode and has to be refreshed after each
            // switch.
            OnPropertyChanged(nameof(KioskButtonText));
        }

        private async void RunSmartCapture_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same workflow as the frame-selection path, but passes false where that path
            // passes true.
            await RunSmartCaptureWorkflowAsync(false);
        }
    }
}
