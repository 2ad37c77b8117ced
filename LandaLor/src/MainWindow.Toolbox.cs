/*
 * Drives the booth live-view overlay and the printer, filter and print-quantity settings of the
 * main window. The REC badge and close button positions are stored on SelectedEvent as offsets
 * from the centre. Drags keep them within ±960 by ±540, the settings preview draws them at 5/12
 * scale, and the booth stage rescales and clamps them to its measured size. Slider and drag edits
 * write to SelectedEvent, raise change notifications for every dependent property, and then save
 * or restart the auto-save timer. PrinterProfile PropertyChanged events turn printer edits into
 * saves and preview refreshes, and the printer tab index picks which profile the panel edits.
 */
using Microsoft.Win32;
using QRCoder;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Measures the booth stage and stores it in _boothStageWidth/_boothStageHeight, which the
        /// scaled size and offset properties read for their clamping bounds.
        /// </summary>
        private void UpdateBoothStageDimensions()
        {
            // Each axis takes the first size above 100 from BoothLiveGrid, then the window, then a
            // 1920×1080 fallback, so an unmeasured or collapsed grid never yields a zero-sized
            // stage.
            double w = BoothLiveGrid is { ActualWidth: > 100 } ? BoothLiveGrid.ActualWidth
                : ActualWidth > 100 ? ActualWidth : 1920;
            double h = BoothLiveGrid is { ActualHeight: > 100 } ? BoothLiveGrid.ActualHeight
                : ActualHeight > 100 ? ActualHeight : 1080;
            // Changes under half a pixel on both axes are ignored, so repeated layout passes don't
            // flood bindings with identical notifications.
            if (Math.Abs(_boothStageWidth - w) < 0.5 && Math.Abs(_boothStageHeight - h) < 0.5)
                return;
            _boothStageWidth = w;
            _boothStageHeight = h;
            NotifyBoothScaledLayoutProperties();
        }

        /// <summary>
        /// Raises change notifications for every property that depends on the stage size. Call it
        /// after _boothStageWidth/_boothStageHeight change or after a size or offset on
        /// SelectedEvent changes.
        /// </summary>
        public void NotifyBoothScaledLayoutProperties()
        {
            OnPropertyChanged(nameof(BoothScaleX));
            OnPropertyChanged(nameof(BoothScaleY));
            OnPropertyChanged(nameof(BoothUniformScale));
            OnPropertyChanged(nameof(BoothCloseButtonScaledSize));
            OnPropertyChanged(nameof(BoothCloseButtonScaledCornerRadius));
            OnPropertyChanged(nameof(BoothCloseButtonScaledOffsetX));
            OnPropertyChanged(nameof(BoothCloseButtonScaledOffsetY));
            OnPropertyChanged(nameof(BoothRecScaledSize));
            OnPropertyChanged(nameof(BoothRecScaledCornerRadius));
            OnPropertyChanged(nameof(BoothRecScaledOffsetX));
            OnPropertyChanged(nameof(BoothRecScaledOffsetY));
            OnPropertyChanged(nameof(CaptureSlotMargin));
            OnPropertyChanged(nameof(CaptureSlotTransformOrigin));
            OnPropertyChanged(nameof(CaptureSlotScaledOffsetX));
            OnPropertyChanged(nameof(CaptureSlotScaledOffsetY));
        }

        /// <summary>
        /// Settings-preview badge: shown whenever the selected event has live-view recording on;
        /// collapsed when no event is selected.
        /// </summary>
        public Visibility LiveViewRecBadgeVisibility => SelectedEvent?.LiveViewRecordingEnabled == true ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The booth badge also needs the booth screen to be active, the live view to be visible,
        /// and no photo selection in progress; any one failing collapses it.
        /// </summary>
        public Visibility BoothLiveViewRecBadgeVisibility => (_activeScreen == BoothScreenKey && SelectedEvent?.LiveViewRecordingEnabled == true && LiveViewDisplayVisibility == Visibility.Visible && !_isPhotoSelecting) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Preview offsets are the stored offsets at 5/12 scale (the inverse of the 2.4 drag
        /// factor), e.g. the default X of 892 becomes about 371.7 preview pixels.
        /// </summary>
        public double LiveViewRecPreviewOffsetX => (SelectedEvent?.LiveViewRecOffsetX ?? 892) * (5.0 / 12.0);
        public double LiveViewRecPreviewOffsetY => (SelectedEvent?.LiveViewRecOffsetY ?? -412) * (5.0 / 12.0);

        /// <summary>
        /// Shows the raw stored REC size; the booth button below multiplies it by 2.4 and clamps to
        /// 24..144, so the default 20 becomes 48 and anything above 60 stays 144.
        /// </summary>
        public string LiveViewRecSizeText => $"{(SelectedEvent?.LiveViewRecSize ?? 20)} px";
        /// <summary>Kích thước nút REC hiển thị trên Tablet (Scale 2.4x từ bản PC).</summary>
        public double BoothLiveViewRecButtonWidth => Math.Round(Math.Clamp((SelectedEvent?.LiveViewRecSize ?? 20) * 2.4, 24, 144));
        public double BoothLiveViewRecButtonHeight => BoothLiveViewRecButtonWidth;
        /// <summary>
        /// Radius is 22% of the side with a floor of 5, e.g. a 48 px button gets round(10.56) = 11.
        /// </summary>
        public CornerRadius BoothLiveViewRecCornerRadius => new CornerRadius(Math.Max(5, Math.Round(BoothLiveViewRecButtonWidth * 0.22)));

        /// <summary>
        /// Booth-stage REC side: the button width times BoothUniformScale, rounded, never below 16
        /// px so it stays tappable on small stages.
        /// </summary>
        public double BoothRecScaledSize => Math.Max(16, Math.Round(BoothLiveViewRecButtonWidth * BoothUniformScale));
        public CornerRadius BoothRecScaledCornerRadius => new CornerRadius(Math.Max(4, Math.Round(BoothRecScaledSize * 0.22)));

        /// <summary>
        /// Horizontal booth offset: the stored offset times BoothScaleX, clamped so the whole
        /// button stays on the stage.
        /// </summary>
        public double BoothRecScaledOffsetX
        {
            get
            {
                // halfW is the farthest the button centre may move from the middle; if the stage
                // is narrower than the button it is 0 and the button is pinned to the centre.
                double halfW = Math.Max(0, (_boothStageWidth - BoothRecScaledSize) / 2.0);
                return Math.Clamp((SelectedEvent?.LiveViewRecOffsetX ?? 892) * BoothScaleX, -halfW, halfW);
            }
        }

        /// <summary>
        /// Vertical counterpart of the offset above, using BoothScaleY, the stage height and the
        /// default Y of -412.
        /// </summary>
        public double BoothRecScaledOffsetY
        {
            get
            {
                double halfH = Math.Max(0, (_boothStageHeight - BoothRecScaledSize) / 2.0);
                return Math.Clamp((SelectedEvent?.LiveViewRecOffsetY ?? -412) * BoothScaleY, -halfH, halfH);
            }
        }

        /// <summary>
        /// Preview REC side is the booth width at 5/12 scale, so within the clamp it equals the
        /// stored size, e.g. 48 × 5/12 = 20; it never drops below 10.
        /// </summary>
        public double LiveViewRecPreviewWidth => Math.Max(10, Math.Round(BoothLiveViewRecButtonWidth * (5.0 / 12.0)));
        public double LiveViewRecPreviewHeight => LiveViewRecPreviewWidth;
        public CornerRadius LiveViewRecPreviewCornerRadius => new CornerRadius(Math.Max(3, Math.Round(LiveViewRecPreviewWidth * 0.22)));

        /// <summary>
        /// Dot and label scale with the preview width, e.g. width 20 gives a dot of round(5.2) = 5
        /// and a font of max(6.5, round(4.8)) = 6.5.
        /// </summary>
        public double LiveViewRecDotSize => Math.Max(4, Math.Round(LiveViewRecPreviewWidth * 0.26));
        public double LiveViewRecPreviewFontSize => Math.Max(6.5, Math.Round(LiveViewRecPreviewWidth * 0.24));

        /// <summary>
        /// Close preview side is the stored close size at 5/12 scale, e.g. the default 56 gives
        /// round(23.33) = 23, with a floor of 10.
        /// </summary>
        public double LiveViewClosePreviewWidth => Math.Max(10, Math.Round((SelectedEvent?.BoothCloseButtonSize ?? 56) * (5.0 / 12.0)));
        public double LiveViewClosePreviewHeight => LiveViewClosePreviewWidth;
        /// <summary>
        /// Unlike the REC badge, this radius comes from the unscaled stored size: 56 × 0.22 = 12.32
        /// rounds to 12.
        /// </summary>
        public CornerRadius BoothCloseButtonCornerRadius => new CornerRadius(Math.Max(5, Math.Round((SelectedEvent?.BoothCloseButtonSize ?? 56) * 0.22)));

        /// <summary>Cạnh nút đóng trên Tablet theo tỉ lệ màn hình booth.</summary>
        public double BoothCloseButtonScaledSize => Math.Max(16, Math.Round((SelectedEvent?.BoothCloseButtonSize ?? 56) * BoothUniformScale));
        /// <summary>
        /// Radius follows the stage-scaled side, with a floor of 4 instead of 5.
        /// </summary>
        public CornerRadius BoothCloseButtonScaledCornerRadius => new CornerRadius(Math.Max(4, Math.Round(BoothCloseButtonScaledSize * 0.22)));
        /// <summary>
        /// Same clamping as the REC offsets but using the close button's scaled side; the default Y
        /// here is -472 rather than -412.
        /// </summary>
        public double BoothCloseButtonScaledOffsetX
        {
            get
            {
                // Keeps the scaled close button fully inside the stage width; it collapses to the
                // centre when the stage is narrower than the button.
                double halfW = Math.Max(0, (_boothStageWidth - BoothCloseButtonScaledSize) / 2.0);
                return Math.Clamp((SelectedEvent?.BoothCloseButtonOffsetX ?? 892) * BoothScaleX, -halfW, halfW);
            }
        }
        public double BoothCloseButtonScaledOffsetY
        {
            get
            {
                double halfH = Math.Max(0, (_boothStageHeight - BoothCloseButtonScaledSize) / 2.0);
                return Math.Clamp((SelectedEvent?.BoothCloseButtonOffsetY ?? -472) * BoothScaleY, -halfH, halfH);
            }
        }

        public CornerRadius LiveViewClosePreviewCornerRadius => new CornerRadius(Math.Max(4, Math.Round(LiveViewClosePreviewWidth * 0.22)));
        /// <summary>
        /// Font is 40% of the stored side with a floor of 14, e.g. 56 gives round(22.4) = 22; the
        /// preview font is then max(9, round(9.17)) = 9.
        /// </summary>
        public double BoothCloseButtonFontSize => Math.Max(14, Math.Round((SelectedEvent?.BoothCloseButtonSize ?? 56) * 0.40));
        public double LiveViewClosePreviewFontSize => Math.Max(9, Math.Round(BoothCloseButtonFontSize * (5.0 / 12.0)));
        /// <summary>
        /// A fixed 34 px margin at 5/12 scale, round(14.17) = 14, applied to the top and right
        /// only.
        /// </summary>
        public Thickness LiveViewClosePreviewMargin => new Thickness(0, Math.Round(34 * (5.0 / 12.0)), Math.Round(34 * (5.0 / 12.0)), 0);

        /// <summary>
        /// Same 5/12 mapping as the REC preview, so a preview drag and these offsets share one
        /// coordinate scale.
        /// </summary>
        public double LiveViewClosePreviewOffsetX => (SelectedEvent?.BoothCloseButtonOffsetX ?? 892) * (5.0 / 12.0);
        public double LiveViewClosePreviewOffsetY => (SelectedEvent?.BoothCloseButtonOffsetY ?? -472) * (5.0 / 12.0);

        public string BoothCloseButtonSizeText => $"{(SelectedEvent?.BoothCloseButtonSize ?? 56)} px";

        /// <summary>
        /// Refreshes every overlay visibility, size, font and offset binding, then the stage-scaled
        /// ones. Call it after any overlay setting on SelectedEvent changes or after switching
        /// events.
        /// </summary>
        public void NotifyLiveViewOverlayProperties()
        {
            OnPropertyChanged(nameof(LiveViewRecBadgeVisibility));
            OnPropertyChanged(nameof(BoothLiveViewRecBadgeVisibility));
            OnPropertyChanged(nameof(BoothManualRecordButtonVisibility));
            OnPropertyChanged(nameof(BoothRecordIdleVisibility));
            OnPropertyChanged(nameof(BoothRecordActiveVisibility));
            OnPropertyChanged(nameof(LiveViewRecPreviewOffsetX));
            OnPropertyChanged(nameof(LiveViewRecPreviewOffsetY));
            OnPropertyChanged(nameof(LiveViewRecDotSize));
            OnPropertyChanged(nameof(LiveViewRecPreviewFontSize));
            OnPropertyChanged(nameof(LiveViewRecSizeText));
            OnPropertyChanged(nameof(BoothLiveViewRecButtonWidth));
            OnPropertyChanged(nameof(BoothLiveViewRecButtonHeight));
            OnPropertyChanged(nameof(BoothLiveViewRecCornerRadius));
            OnPropertyChanged(nameof(LiveViewRecPreviewWidth));
            OnPropertyChanged(nameof(LiveViewRecPreviewHeight));
            OnPropertyChanged(nameof(LiveViewRecPreviewCornerRadius));
            OnPropertyChanged(nameof(LiveViewClosePreviewWidth));
            OnPropertyChanged(nameof(LiveViewClosePreviewHeight));
            OnPropertyChanged(nameof(LiveViewClosePreviewCornerRadius));
            OnPropertyChanged(nameof(LiveViewClosePreviewFontSize));
            OnPropertyChanged(nameof(LiveViewClosePreviewOffsetX));
            OnPropertyChanged(nameof(LiveViewClosePreviewOffsetY));
            OnPropertyChanged(nameof(BoothCloseButtonCornerRadius));
            OnPropertyChanged(nameof(BoothCloseButtonFontSize));
            OnPropertyChanged(nameof(BoothCloseButtonSizeText));
            OnPropertyChanged(nameof(BoothCancelButtonVisibility));
            NotifyBoothScaledLayoutProperties();
        }

        /// <summary>
        /// Handles both overlay size sliders, told apart by their Tag string; any other tag only
        /// refreshes the bindings.
        /// </summary>
        private void LiveViewOverlaySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skipping while the window is not loaded keeps slider value changes raised during
            // startup from writing into the event.
            if (SelectedEvent == null || !IsLoaded) return;
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                // Sizes are stored as whole pixels; the value is written only when it differs from
                // the stored one.
                int intVal = (int)Math.Round(e.NewValue);
                if (tag == "CloseSize" && SelectedEvent.BoothCloseButtonSize != intVal)
                    SelectedEvent.BoothCloseButtonSize = intVal;
                else if (tag == "RecSize" && SelectedEvent.LiveViewRecSize != intVal)
                    SelectedEvent.LiveViewRecSize = intVal;
            }
            // The auto-save timer is stopped and restarted on every change, so a continuous slider
            // drag saves once after movement pauses.
            NotifyLiveViewOverlayProperties();
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }

        /// <summary>
        /// Starts a close-button drag: records the mouse position and the stored offsets at press
        /// time and captures the mouse, so moves outside the element still arrive here.
        /// </summary>
        private void LiveViewCloseButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && sender is UIElement el && SelectedEvent != null)
            {
                _isDraggingBoothClose = true;
                // Positions are measured against LiveViewPreviewGrid, falling back to the window,
                // and must use the same element as MouseMove so the deltas agree.
                UIElement ref1 = LiveViewPreviewGrid ?? (UIElement)this;
                _boothCloseDragStartMouse = e.GetPosition(ref1);
                _boothCloseDragStartOffsetX = SelectedEvent.BoothCloseButtonOffsetX;
                _boothCloseDragStartOffsetY = SelectedEvent.BoothCloseButtonOffsetY;
                el.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each move computes the offset from the press-time start rather than adding increments,
        /// so rounding never accumulates over a long drag.
        /// </summary>
        private void LiveViewCloseButton_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingBoothClose && SelectedEvent != null)
            {
                UIElement ref1 = LiveViewPreviewGrid ?? (UIElement)this;
                var currentPos = e.GetPosition(ref1);
                // A preview pixel is worth 2.4 stored units, the inverse of the 5/12 preview
                // scale, e.g. a 10 px mouse move shifts the stored offset by 24.
                double deltaX = (currentPos.X - _boothCloseDragStartMouse.X) * 2.4;
                double deltaY = (currentPos.Y - _boothCloseDragStartMouse.Y) * 2.4;

                // The centre is kept within ±(960 − half the side) by ±(540 − half the side), e.g.
                // a 56 px button is limited to ±932 horizontally and ±512 vertically.
                double halfSize = SelectedEvent.BoothCloseButtonSize / 2.0;
                // The cast to int truncates toward zero, so the stored offset can differ from the
                // clamped value by under one unit.
                SelectedEvent.BoothCloseButtonOffsetX = (int)Math.Clamp(_boothCloseDragStartOffsetX + deltaX, -(960.0 - halfSize), 960.0 - halfSize);
                SelectedEvent.BoothCloseButtonOffsetY = (int)Math.Clamp(_boothCloseDragStartOffsetY + deltaY, -(540.0 - halfSize), 540.0 - halfSize);

                // Only offset bindings are raised during the drag; sizes don't change, so the full
                // notify methods are not needed.
                OnPropertyChanged(nameof(LiveViewClosePreviewOffsetX));
                OnPropertyChanged(nameof(LiveViewClosePreviewOffsetY));
                OnPropertyChanged(nameof(BoothCloseButtonScaledOffsetX));
                OnPropertyChanged(nameof(BoothCloseButtonScaledOffsetY));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the drag on button release and saves the new position once.
        /// </summary>
        private void LiveViewCloseButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isDraggingBoothClose)
            {
                // The flag is cleared before releasing capture, so the LostMouseCapture that the
                // release raises finds no drag in progress and does not save again.
                _isDraggingBoothClose = false;
                if (sender is UIElement el) el.ReleaseMouseCapture();
                try { SaveEvents(); } catch { }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Covers a drag ended by losing capture without a mouse-up; the position reached so far is
        /// saved.
        /// </summary>
        private void LiveViewCloseButton_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingBoothClose)
            {
                _isDraggingBoothClose = false;
                try { SaveEvents(); } catch { }
            }
        }

        /// <summary>
        /// REC badge drag follows the same start, move and end pattern as the close button, using
        /// its own flag and start values.
        /// </summary>
        private void LiveViewRecBadge_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && sender is UIElement el && SelectedEvent != null)
            {
                _isDraggingLiveViewRec = true;
                UIElement ref1 = LiveViewPreviewGrid ?? (UIElement)this;
                _liveViewRecDragStartMouse = e.GetPosition(ref1);
                _liveViewRecDragStartOffsetX = SelectedEvent.LiveViewRecOffsetX;
                _liveViewRecDragStartOffsetY = SelectedEvent.LiveViewRecOffsetY;
                el.CaptureMouse();
                e.Handled = true;
            }
        }

        private void LiveViewRecBadge_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingLiveViewRec && SelectedEvent != null)
            {
                UIElement ref1 = LiveViewPreviewGrid ?? (UIElement)this;
                var currentPos = e.GetPosition(ref1);
                double deltaX = (currentPos.X - _liveViewRecDragStartMouse.X) * 2.4;
                double deltaY = (currentPos.Y - _liveViewRecDragStartMouse.Y) * 2.4;

                // The clamp here uses half of the 2.4× booth button width, not half of the stored
                // REC size, e.g. the default 48 px width limits X to ±936.
                double halfSize = BoothLiveViewRecButtonWidth / 2.0;
                SelectedEvent.LiveViewRecOffsetX = (int)Math.Clamp(_liveViewRecDragStartOffsetX + deltaX, -(960.0 - halfSize), 960.0 - halfSize);
                SelectedEvent.LiveViewRecOffsetY = (int)Math.Clamp(_liveViewRecDragStartOffsetY + deltaY, -(540.0 - halfSize), 540.0 - halfSize);

                OnPropertyChanged(nameof(LiveViewRecPreviewOffsetX));
                OnPropertyChanged(nameof(LiveViewRecPreviewOffsetY));
                OnPropertyChanged(nameof(BoothRecScaledOffsetX));
                OnPropertyChanged(nameof(BoothRecScaledOffsetY));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the REC drag, clearing the flag before releasing capture so the LostMouseCapture
        /// handler does not save a second time.
        /// </summary>
        private void LiveViewRecBadge_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isDraggingLiveViewRec)
            {
                _isDraggingLiveViewRec = false;
                if (sender is UIElement el) el.ReleaseMouseCapture();
                try { SaveEvents(); } catch { }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Saves the REC position when capture is lost mid-drag without a mouse-up.
        /// </summary>
        private void LiveViewRecBadge_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingLiveViewRec)
            {
                _isDraggingLiveViewRec = false;
                try { SaveEvents(); } catch { }
            }
        }
        /// <summary>
        /// Reacts to edits on whichever printer profiles are subscribed: display-only properties
        /// are ignored, and real settings are saved and drive preview refreshes.
        /// </summary>
        private void PrinterProfile_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name becomes an empty string, which matches none of the filters, so
            // it is handled as a generic change and saved immediately.
            string prop = e.PropertyName ?? "";
            // Bỏ qua các tab trạng thái / nhãn bảng (Detected* ...). Tab Size (PaperSize) vẫn phải lưu — nếu không giới hạn in 4×6/2×6 luôn về mặc định sau mở lại.
            if (prop.StartsWith("DetectedPaper", StringComparison.Ordinal) ||
                prop.StartsWith("Preview", StringComparison.Ordinal) ||
                prop.StartsWith("PaperDiagram", StringComparison.Ordinal) ||
                prop.StartsWith("PhotoAspect", StringComparison.Ordinal) ||
                prop.StartsWith("PhotoCenter", StringComparison.Ordinal) ||
                prop == "IsPaperLandscape" || prop == "IsConfigured" || prop == "DisplayName" || prop == "StatusDisplay" ||
                prop.EndsWith("Direction", StringComparison.Ordinal) ||
                prop.EndsWith("Summary", StringComparison.Ordinal))
                return;

            // Colour and alignment values change rapidly as they are adjusted, so their save is
            // scheduled; every other setting saves at once.
            if (prop.StartsWith("Color", StringComparison.Ordinal) || prop.StartsWith("Alignment", StringComparison.Ordinal))
                SchedulePrinterSettingsSave();
            else
                SavePrinterSettings(); // Autosave after any generic printer configuration modification
            // Events are auto-saved for every accepted change, in addition to the printer
            // settings.
            RequestAutoSaveEvents();
            // Printer name, paper size and two-inch cut change the printing layout properties; the
            // preview itself is left for separate refresh paths.
            if (prop == "WindowsPrinterName" || prop == "PaperSize" || prop == "TwoInchCut")
            {
                NotifyPrintingRedesignProperties(false);
            }
            if (prop.StartsWith("Color", StringComparison.Ordinal))
            {
                SchedulePrintColorPreviewRefresh();
                // Người dùng đang sửa máy in đang chọn -> lưu preset màu lên cloud.
                // Bắt theo identity của profile đang sửa.
                if (sender == ActiveEditingPrinterProfile) ScheduleActivePrintColorPresetCloudSave();
            }
        }

        private PrinterProfile? _selectedDnpProfile;
        private PrinterProfile? _selectedEpsonProfile;

        /// <summary>
        /// Moves the PrinterProfile_PropertyChanged subscription from the outgoing profile to the
        /// incoming one, then refreshes the active-editing status bindings.
        /// </summary>
        public PrinterProfile? SelectedDnpProfile
        {
            get => _selectedDnpProfile;
            set
            {
                if (_selectedDnpProfile != null && !Equals(_selectedDnpProfile, value)) _selectedDnpProfile.PropertyChanged -= PrinterProfile_PropertyChanged;
                if (SetProperty(ref _selectedDnpProfile, value))
                {
                    if (_selectedDnpProfile != null) _selectedDnpProfile.PropertyChanged += PrinterProfile_PropertyChanged;
                    OnPropertyChanged(nameof(ActiveEditingPrinterProfile));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusText));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusBg));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusFg));
                    // Only this profile's change triggers a live device refresh; the setter below
                    // does not.
                    RefreshLiveDevicesAsync();
                }
            }
        }

        /// <summary>
        /// Same subscription hand-over and status refresh as SelectedDnpProfile.
        /// </summary>
        public PrinterProfile? SelectedEpsonProfile
        {
            get => _selectedEpsonProfile;
            set
            {
                if (_selectedEpsonProfile != null && !Equals(_selectedEpsonProfile, value)) _selectedEpsonProfile.PropertyChanged -= PrinterProfile_PropertyChanged;
                if (SetProperty(ref _selectedEpsonProfile, value))
                {
                    if (_selectedEpsonProfile != null) _selectedEpsonProfile.PropertyChanged += PrinterProfile_PropertyChanged;
                    OnPropertyChanged(nameof(ActiveEditingPrinterProfile));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusText));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusBg));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusFg));
                }
            }
        }

        private int _selectedPrinterTabIndex = 0;
        /// <summary>
        /// Tab 0 edits SelectedDnpProfile and any other index edits SelectedEpsonProfile; a change
        /// refreshes every role, status and tab-style binding plus the colour preview.
        /// </summary>
        public int SelectedPrinterTabIndex
        {
            get => _selectedPrinterTabIndex;
            set
            {
                if (SetProperty(ref _selectedPrinterTabIndex, value))
                {
                    OnPropertyChanged(nameof(ActiveEditingPrinterProfile));
                    OnPropertyChanged(nameof(ActiveEditingPrinterRoleLabel));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusText));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusBg));
                    OnPropertyChanged(nameof(ActiveEditingPrinterStatusFg));
                    OnPropertyChanged(nameof(ActiveEditingPrinterInfoText));
                    OnPropertyChanged(nameof(Printer1TabBackground));
                    OnPropertyChanged(nameof(Printer1TabBorder));
                    OnPropertyChanged(nameof(Printer1TabForeground));
                    OnPropertyChanged(nameof(Printer2TabBackground));
                    OnPropertyChanged(nameof(Printer2TabBorder));
                    OnPropertyChanged(nameof(Printer2TabForeground));
                    NotifyPrintingRedesignProperties(false);
                    RefreshPrintColorPreview();
                }
            }
        }

        public PrinterProfile? ActiveEditingPrinterProfile => SelectedPrinterTabIndex == 0 ? SelectedDnpProfile : SelectedEpsonProfile;

        public string ActiveEditingPrinterRoleLabel => SelectedPrinterTabIndex == 0 ? "MÁY IN CHÍNH (MAIN PRINTER - DNP)" : "MÁY IN PHỤ (SECONDARY PRINTER - EPSON)";
        /// <summary>
        /// Three states: an unconfigured or missing profile, a configured profile whose tab's
        /// online flag is set, and a configured profile that is offline.
        /// </summary>
        public string ActiveEditingPrinterStatusText => ActiveEditingPrinterProfile is { IsConfigured: true } ? (((SelectedPrinterTabIndex == 0) ? IsPrinter1Online : IsPrinter2Online) ? "Đã kết nối (Sẵn sàng)" : "Chưa cắm USB / Tắt nguồn") : "Chưa cấu hình";
        /// <summary>
        /// Background and foreground brushes follow the same three states as the status text; a new
        /// brush is created on every read.
        /// </summary>
        public Brush ActiveEditingPrinterStatusBg => ActiveEditingPrinterProfile is { IsConfigured: true } ? (((SelectedPrinterTabIndex == 0) ? IsPrinter1Online : IsPrinter2Online) ? new SolidColorBrush(Color.FromRgb(220, 252, 231)) : new SolidColorBrush(Color.FromRgb(255, 228, 230))) : new SolidColorBrush(Color.FromRgb(226, 232, 240));
        public Brush ActiveEditingPrinterStatusFg => ActiveEditingPrinterProfile is { IsConfigured: true } ? (((SelectedPrinterTabIndex == 0) ? IsPrinter1Online : IsPrinter2Online) ? new SolidColorBrush(Color.FromRgb(14, 77, 55)) : new SolidColorBrush(Color.FromRgb(159, 18, 57))) : new SolidColorBrush(Color.FromRgb(71, 85, 105));

        public string ActiveEditingPrinterInfoText => SelectedPrinterTabIndex == 0 ? "Máy in chính thực hiện in ảnh tự động và in chính cho khách. Khuyên dùng máy in nhiệt DNP RX1 / Citizen / Hiti." : "Máy in phụ dùng để in luân phiên song song hoặc in dự phòng. Thích hợp cho Epson L8050 / Canon hoặc máy in ảnh màu thứ 2.";

        // TAB STYLES
        public Brush Printer1TabBackground => SelectedPrinterTabIndex == 0 ? Brushes.White : Brushes.Transparent;
        /// <summary>
        /// Tab 1 is highlighted only at index 0 and tab 2 only at index 1; any other index leaves
        /// both plain.
        /// </summary>
        public Brush Printer1TabBorder => SelectedPrinterTabIndex == 0 ? new SolidColorBrush(Color.FromArgb(48, 24, 32, 48)) : Brushes.Transparent;
        public Brush Printer1TabForeground => SelectedPrinterTabIndex == 0 ? new SolidColorBrush(Color.FromRgb(15, 23, 42)) : new SolidColorBrush(Color.FromRgb(71, 85, 105));

        public Brush Printer2TabBackground => SelectedPrinterTabIndex == 1 ? Brushes.White : Brushes.Transparent;
        public Brush Printer2TabBorder => SelectedPrinterTabIndex == 1 ? new SolidColorBrush(Color.FromArgb(48, 24, 32, 48)) : Brushes.Transparent;
        public Brush Printer2TabForeground => SelectedPrinterTabIndex == 1 ? new SolidColorBrush(Color.FromRgb(15, 23, 42)) : new SolidColorBrush(Color.FromRgb(71, 85, 105));

        private PhotoCapture? _selectedPhoto;

        /// <summary>
        /// Plain stored selection with change notification.
        /// </summary>
        public PhotoCapture? SelectedPhoto
        {
            get => _selectedPhoto;
            set => SetProperty(ref _selectedPhoto, value);
        }

        private PhotoEffectDefinition? _selectedPhotoEffect;
        /// <summary>
        /// Selecting an effect applies it to the live view and the current photo and updates the
        /// filter cards and the beauty summary; selecting null leaves the previous intensity in
        /// place.
        /// </summary>
        public PhotoEffectDefinition? SelectedPhotoEffect
        {
            get => _selectedPhotoEffect;
            set
            {
                if (SetProperty(ref _selectedPhotoEffect, value))
                {
                    if (value != null)
                    {
                        // The intensity resets to the new effect's default through the backing
                        // field, with notifications raised by hand, before the update calls below
                        // run.
                        _selectedFilterIntensity = value.DefaultIntensity;
                        OnPropertyChanged(nameof(SelectedFilterIntensity));
                        OnPropertyChanged(nameof(SelectedFilterIntensityText));
                    }
                    UpdateLiveViewLutEffect();
                    ApplyCurrentPhotoEffect();
                    SyncSelectedFilterCardStates();
                    OnPropertyChanged(nameof(BeautyStatusSummaryText));
                }
            }
        }

        public int PrintQuantity
        {
            get => _printQuantity;
            set
            {
                // Values are clamped to 1..99 before comparison, e.g. 0 becomes 1 and 150 becomes
                // 99; the modal state updates only when the stored quantity actually changes.
                if (SetProperty(ref _printQuantity, Math.Clamp(value, 1, 99)))
                {
                    UpdatePrintModalState();
                }
            }
        }

        public Visibility PrintQuantityModalVisibility
        {
            get => _printQuantityModalVisibility;
            set => SetProperty(ref _printQuantityModalVisibility, value);
        }

        /// <summary>
        /// Falls back to 5 when no event is selected.
        /// </summary>
        public string PrintModalSessionLimitText => $"Tối đa trong phiên: {SelectedEvent?.MaxPrintsPerSession ?? 5} bản";

        /// <summary>
        /// With limits off or no event: unlimited. With a positive event limit: remaining count
        /// plus printed/limit and the per-printer breakdown. A limit of zero or below reads as
        /// unlimited but keeps the breakdown.
        /// </summary>
        public string PrintModalQuotaRemainingText
        {
            get
            {
                if (SelectedEvent?.EnablePrintLimits != true) return "Hạn mức sự kiện: Không giới hạn";
                if (SelectedEvent.EventPrintLimit > 0)
                    return $"Còn lại sự kiện: {SelectedEvent.EventPrintRemaining} bản (Đã in {SelectedEvent.PrintCount}/{SelectedEvent.EventPrintLimit} {SelectedEvent.PrintersBreakdownDisplay})";
                return "Hạn mức sự kiện: Không giới hạn " + SelectedEvent.PrintersBreakdownDisplay;
            }
        }

        /// <summary>
        /// Built from PrintQuantity on every read.
        /// </summary>
        public string PrintModalConfirmButtonText => $"🖨\uFE0F XÁC NHẬN IN ({PrintQuantity} BẢN)";

        /// <summary>
        /// These text and brush values are stored as given and only raise change notifications;
        /// nothing here derives them.
        /// </summary>
        public string PrintModalTargetPrinterText
        {
            get => _printModalTargetPrinterText;
            set => SetProperty(ref _printModalTargetPrinterText, value);
        }

        public Brush PrintModalTargetPrinterBg
        {
            get => _printModalTargetPrinterBg;
            set => SetProperty(ref _printModalTargetPrinterBg, value);
        }

        public Brush PrintModalTargetPrinterBorder
        {
            get => _printModalTargetPrinterBorder;
            set => SetProperty(ref _printModalTargetPrinterBorder, value);
        }

        public Brush PrintModalTargetPrinterFg
        {
            get => _printModalTargetPrinterFg;
            set => SetProperty(ref _printModalTargetPrinterFg, value);
        }
    }
}
