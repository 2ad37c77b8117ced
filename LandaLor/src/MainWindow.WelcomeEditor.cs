/*
 * Implements the mouse-driven welcome screen editor. One shared selection tag,
 * SelectedWelcomeGizmoTag, decides which element the Is…Selected flags, the reset and colour
 * handlers and the drag gizmo act on. Reset, preset-colour and show/hide handlers edit
 * SelectedEvent directly, raise change notifications and call SaveEvents. A drag runs in three
 * steps. A MouseDown handler records the drag mode and start positions and captures the mouse on
 * WelcomeEditorGrid. WelcomeCanvas_MouseMove applies a dead zone, pushes one undo snapshot and
 * hands the pointer to ApplyWelcomeGizmoPosition. WelcomeCanvas_MouseUp clears the drag state and
 * saves only when a real change happened.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using LandaLor.Models;
using LandaLor.Views;

namespace LandaLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// What a press on the welcome canvas is doing until the matching release: nothing, moving
        /// the selected element, resizing it from a corner or turning it around its centre.
        /// </summary>
        private enum GizmoDragMode
        {
            None,
            Move,
            Resize,
            Rotate
        }

        private GizmoDragMode _gizmoDragMode = GizmoDragMode.None;
        private string? _selectedWelcomeGizmoTag;

        /// <summary>
        /// Drag start state, taken by the MouseDown and touch-down handlers and read on every move:
        /// the pointer in grid and window coordinates, and the element's offset, size and rotation
        /// with the pointer's angle around _gizmoCenterPoint.
        /// </summary>
        private Point _dragStartMousePos;
        private Point _welcomeMouseDownScreenPos;
        private bool _welcomeMouseExceededDeadZone;
        private bool _welcomeDragPushedUndo;
        private Point _gizmoCenterPoint;
        private double _startMouseAngle;
        private int _startRotation;
        private int _startOffsetX;
        private int _startOffsetY;
        private int _startWidth;
        private int _startHeight;

        /// <summary>
        /// Setting the tag raises the Is…Selected flags and the inspector, and frames the element
        /// with the gizmo. Clearing the selection from the canvas writes the field instead.
        /// </summary>
        public string? SelectedWelcomeGizmoTag
        {
            get => _selectedWelcomeGizmoTag;
            set
            {
                _selectedWelcomeGizmoTag = value;
                OnPropertyChanged(nameof(SelectedWelcomeGizmoTag));
                OnPropertyChanged(nameof(IsWelcomeGroomSelected));
                OnPropertyChanged(nameof(IsWelcomeDateSelected));
                OnPropertyChanged(nameof(IsWelcomeSubtitleSelected));
                OnPropertyChanged(nameof(IsWelcomeCtaSelected));
                OnPropertyChanged(nameof(IsWelcomeLogoSelected));
                OnPropertyChanged(nameof(IsWelcomeAlbumSelected));
                OnPropertyChanged(nameof(IsWelcomeLockSelected));
                NotifyActiveWelcomeInspectorProperties();
                UpdateWelcomeGizmo();
            }
        }

        /// <summary>
        /// The wedding inspector's sub-tab (bride, ampersand, groom or date), kept equal to the
        /// gizmo selection by SelectWelcomeWeddingSub_Click.
        /// </summary>
        public string SelectedWelcomeWeddingSubTag
        {
            get => _selectedWelcomeWeddingSubTag;
            set => SetProperty(ref _selectedWelcomeWeddingSubTag, value ?? "");
        }

        /// <summary>
        /// Each flag compares the shared selection tag with a fixed string, so at most one of the
        /// Is…Selected flags is true at a time.
        /// </summary>
        public bool IsWelcomeGroomSelected => SelectedWelcomeGizmoTag == "Groom";
        public bool IsWelcomeDateSelected => SelectedWelcomeGizmoTag == "Date";

        /// <summary>
        /// Sets the wedding sub-tab and the gizmo selection to the same tag so that the sub-tab and
        /// the on-canvas handles stay in step. If the sender has no string Tag, nothing changes.
        /// </summary>
        private void SelectWelcomeWeddingSub_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                SelectedWelcomeWeddingSubTag = tag;
                SelectedWelcomeGizmoTag = tag;
            }
        }

        /// <summary>
        /// Writes fixed offset and font-size values for the bride text, saves, and redraws the
        /// gizmo so the handles follow the moved text. No undo snapshot is taken, and nothing
        /// happens when no event is selected.
        /// </summary>
        private void ResetWelcomeBride_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.WelcomeBrideOffsetX = 0;
                SelectedEvent.WelcomeBrideOffsetY = -70;
                SelectedEvent.WelcomeBrideFontSize = 80;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
        }

        /// <summary>
        /// Same reset pattern as the bride text, with its own fixed values for the amp element.
        /// </summary>
        private void ResetWelcomeAmp_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.WelcomeAmpOffsetX = 0;
                SelectedEvent.WelcomeAmpOffsetY = 10;
                SelectedEvent.WelcomeAmpFontSize = 46;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
        }

        private void ResetWelcomeGroom_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.WelcomeGroomOffsetX = 0;
                SelectedEvent.WelcomeGroomOffsetY = 95;
                SelectedEvent.WelcomeGroomFontSize = 80;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
        }

        private void ResetWelcomeDate_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.WelcomeDateOffsetX = 0;
                SelectedEvent.WelcomeDateOffsetY = 190;
                SelectedEvent.WelcomeDateFontSize = 26;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
        }

        /// <summary>
        /// Opens the picker seeded with the current bride colour. The lambda checks SelectedEvent
        /// again because it runs later, whenever the dialog applies a colour. It also notifies the
        /// active-colour properties so the inspector swatch follows. The save is passed as
        /// onCommitted, so it happens only after the dialog is accepted.
        /// </summary>
        private void PickWelcomeBrideColor_Click(object sender, RoutedEventArgs e)
        {
            PickCustomColor(SelectedEvent?.WelcomeBrideColor, hex =>
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.WelcomeBrideColor = hex;
                    OnPropertyChanged(nameof(WelcomeBrideBrush));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorHex));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorBrush));
                }
            }, () => SaveEvents(), sender as FrameworkElement);
        }

        /// <summary>
        /// Applies a preset swatch whose hex string is stored in the button's Tag. Unlike the
        /// picker path, only the element brush is notified, and the save happens at once.
        /// </summary>
        private void SetWelcomeBrideColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string hex && SelectedEvent != null)
            {
                SelectedEvent.WelcomeBrideColor = hex;
                OnPropertyChanged(nameof(WelcomeBrideBrush));
                SaveEvents();
            }
        }

        private void PickWelcomeAmpColor_Click(object sender, RoutedEventArgs e)
        {
            PickCustomColor(SelectedEvent?.WelcomeAmpColor, hex =>
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.WelcomeAmpColor = hex;
                    OnPropertyChanged(nameof(WelcomeAmpBrush));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorHex));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorBrush));
                }
            }, () => SaveEvents(), sender as FrameworkElement);
        }

        private void SetWelcomeAmpColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string hex && SelectedEvent != null)
            {
                SelectedEvent.WelcomeAmpColor = hex;
                OnPropertyChanged(nameof(WelcomeAmpBrush));
                SaveEvents();
            }
        }

        private void PickWelcomeGroomColor_Click(object sender, RoutedEventArgs e)
        {
            PickCustomColor(SelectedEvent?.WelcomeGroomColor, hex =>
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.WelcomeGroomColor = hex;
                    OnPropertyChanged(nameof(WelcomeGroomBrush));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorHex));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorBrush));
                }
            }, () => SaveEvents(), sender as FrameworkElement);
        }

        private void SetWelcomeGroomColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string hex && SelectedEvent != null)
            {
                SelectedEvent.WelcomeGroomColor = hex;
                OnPropertyChanged(nameof(WelcomeGroomBrush));
                SaveEvents();
            }
        }

        private void PickWelcomeDateColor_Click(object sender, RoutedEventArgs e)
        {
            PickCustomColor(SelectedEvent?.WelcomeDateColor, hex =>
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.WelcomeDateColor = hex;
                    OnPropertyChanged(nameof(WelcomeDateBrush));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorHex));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorBrush));
                }
            }, () => SaveEvents(), sender as FrameworkElement);
        }

        private void SetWelcomeDateColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string hex && SelectedEvent != null)
            {
                SelectedEvent.WelcomeDateColor = hex;
                OnPropertyChanged(nameof(WelcomeDateBrush));
                SaveEvents();
            }
        }

        /// <summary>
        /// Same tag comparison as the other flags, covering the non-wedding elements of the welcome
        /// screen.
        /// </summary>
        public bool IsWelcomeSubtitleSelected => SelectedWelcomeGizmoTag == "Subtitle";
        public bool IsWelcomeCtaSelected => SelectedWelcomeGizmoTag == "Cta";
        public bool IsWelcomeLogoSelected => SelectedWelcomeGizmoTag == "Logo";
        public bool IsWelcomeAlbumSelected => SelectedWelcomeGizmoTag == "Album";
        public bool IsWelcomeLockSelected => SelectedWelcomeGizmoTag == "Lock";

        /// <summary>
        /// Selects an element from a list button and shows its raw tag in the status bar.
        /// </summary>
        private void SelectWelcomeElement_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                SelectedWelcomeGizmoTag = tag;
                StatusText = $"Đang chọn: {tag}";
            }
        }

        /// <summary>
        /// Same reset pattern as the wedding texts. The status message is set even when no event is
        /// selected, in which case nothing was reset.
        /// </summary>
        private void ResetWelcomeTitle_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.WelcomeTitleOffsetX = 0;
                SelectedEvent.WelcomeTitleOffsetY = -420;
                SelectedEvent.WelcomeTitleFontSize = 38;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
            StatusText = "Đã căn giữa lại vị trí tiêu đề.";
        }

        private void ResetWelcomeSubtitle_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.WelcomeSubtitleOffsetX = 0;
                SelectedEvent.WelcomeSubtitleOffsetY = -180;
                SelectedEvent.WelcomeSubtitleFontSize = 32;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
            StatusText = "Đã căn giữa lại vị trí lời dẫn / phụ đề.";
        }

        private void ResetWelcomeCta_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.WelcomeCtaOffsetX = 0;
                SelectedEvent.WelcomeCtaOffsetY = 420;
                SelectedEvent.WelcomeCtaFontSize = 30;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
            StatusText = "Đã căn giữa lại vị trí Chạm để chụp.";
        }

        /// <summary>
        /// Puts the recent-album thumbnail back on its corner: both offsets return to zero, where
        /// every quick theme places it, while its size and tilt stay. Same save and gizmo refresh
        /// as the text resets.
        /// </summary>
        private void ResetAlbumPosition_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.WelcomeRecentAlbumOffsetX = 0;
                SelectedEvent.WelcomeRecentAlbumOffsetY = 0;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
            StatusText = "Đã đặt lại vị trí album ảnh gần đây.";
        }

        /// <summary>
        /// Same as the album reset, for the admin lock icon on its own corner.
        /// </summary>
        private void ResetLockPosition_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                SelectedEvent.AdminLockOffsetX = 0;
                SelectedEvent.AdminLockOffsetY = 0;
                SaveEvents();
                UpdateWelcomeGizmo();
            }
            StatusText = "Đã đặt lại vị trí biểu tượng khoá quản trị.";
        }

        /// <summary>
        /// The undo snapshot is pushed before any flag is changed, so undoing restores the previous
        /// visibility of all seven texts in one step.
        /// </summary>
        private void HideAllWelcomeTexts_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                PushWelcomeUndoSnapshot("Ẩn toàn bộ chữ", false);
                SelectedEvent.WelcomeShowBride = false;
                SelectedEvent.WelcomeShowAmp = false;
                SelectedEvent.WelcomeShowGroom = false;
                SelectedEvent.WelcomeShowDate = false;
                SelectedEvent.WelcomeShowTitle = false;
                SelectedEvent.WelcomeShowSubtitle = false;
                SelectedEvent.WelcomeShowCta = false;

                // Only these four visibility properties are raised by name. The inspector's own
                // bindings are refreshed through NotifyActiveWelcomeInspectorProperties.
                OnPropertyChanged(nameof(WelcomeBrideVisibility));
                OnPropertyChanged(nameof(WelcomeAmpVisibility));
                OnPropertyChanged(nameof(WelcomeGroomVisibility));
                OnPropertyChanged(nameof(WelcomeDateVisibility));
                NotifyActiveWelcomeInspectorProperties();

                // The save comes after all flags and notifications, so the stored event matches
                // what the editor now shows.
                SaveEvents();
                UpdateWelcomeGizmo();
                StatusText = "Đã ẩn toàn bộ các dòng văn bản trên màn chờ.";
            }
        }

        /// <summary>
        /// Mirror of HideAllWelcomeTexts_Click. It takes its own snapshot and sets every Show flag
        /// to true.
        /// </summary>
        private void ShowAllWelcomeTexts_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent != null)
            {
                PushWelcomeUndoSnapshot("Hiện toàn bộ chữ", false);
                SelectedEvent.WelcomeShowBride = true;
                SelectedEvent.WelcomeShowAmp = true;
                SelectedEvent.WelcomeShowGroom = true;
                SelectedEvent.WelcomeShowDate = true;
                SelectedEvent.WelcomeShowTitle = true;
                SelectedEvent.WelcomeShowSubtitle = true;
                SelectedEvent.WelcomeShowCta = true;

                OnPropertyChanged(nameof(WelcomeBrideVisibility));
                OnPropertyChanged(nameof(WelcomeAmpVisibility));
                OnPropertyChanged(nameof(WelcomeGroomVisibility));
                OnPropertyChanged(nameof(WelcomeDateVisibility));
                NotifyActiveWelcomeInspectorProperties();

                SaveEvents();
                UpdateWelcomeGizmo();
                StatusText = "Đã hiện lại toàn bộ các dòng văn bản trên màn chờ.";
            }
        }

        private void SetWelcomeTitleColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string hex && SelectedEvent != null)
            {
                SelectedEvent.WelcomeTitleColor = hex;
                OnPropertyChanged(nameof(WelcomeTitleBrush));
                SaveEvents();
            }
        }

        private void SetWelcomeSubtitleColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string hex && SelectedEvent != null)
            {
                SelectedEvent.WelcomeSubtitleColor = hex;
                OnPropertyChanged(nameof(WelcomeSubtitleBrush));
                SaveEvents();
            }
        }

        private void SetWelcomeCtaColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string hex && SelectedEvent != null)
            {
                SelectedEvent.WelcomeCtaColor = hex;
                OnPropertyChanged(nameof(WelcomeCtaBrush));
                SaveEvents();
            }
        }

        /// <summary>
        /// Sets the background colour of the call-to-action element, as opposed to its text colour
        /// set above.
        /// </summary>
        private void SetWelcomeCtaBgColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string hex && SelectedEvent != null)
            {
                SelectedEvent.WelcomeCtaBgColor = hex;
                OnPropertyChanged(nameof(WelcomeCtaBgBrush));
                SaveEvents();
            }
        }

        private void PickWelcomeTitleColor_Click(object sender, RoutedEventArgs e)
        {
            PickCustomColor(SelectedEvent?.WelcomeTitleColor, hex => 
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.WelcomeTitleColor = hex;
                    OnPropertyChanged(nameof(WelcomeTitleBrush));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorHex));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorBrush));
                }
            }, () => SaveEvents(), sender as FrameworkElement);
        }

        private void PickWelcomeSubtitleColor_Click(object sender, RoutedEventArgs e)
        {
            PickCustomColor(SelectedEvent?.WelcomeSubtitleColor, hex => 
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.WelcomeSubtitleColor = hex;
                    OnPropertyChanged(nameof(WelcomeSubtitleBrush));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorHex));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorBrush));
                }
            }, () => SaveEvents(), sender as FrameworkElement);
        }

        private void PickWelcomeCtaColor_Click(object sender, RoutedEventArgs e)
        {
            PickCustomColor(SelectedEvent?.WelcomeCtaColor, hex => 
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.WelcomeCtaColor = hex;
                    OnPropertyChanged(nameof(WelcomeCtaBrush));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorHex));
                    OnPropertyChanged(nameof(ActiveWelcomeTextColorBrush));
                }
            }, () => SaveEvents(), sender as FrameworkElement);
        }

        /// <summary>
        /// Unlike the text-colour pickers, this one only notifies the background brush and leaves
        /// the active text-colour properties alone.
        /// </summary>
        private void PickWelcomeCtaBgColor_Click(object sender, RoutedEventArgs e)
        {
            PickCustomColor(SelectedEvent?.WelcomeCtaBgColor, hex => 
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.WelcomeCtaBgColor = hex;
                    OnPropertyChanged(nameof(WelcomeCtaBgBrush));
                }
            }, () => SaveEvents(), sender as FrameworkElement);
        }

        /// <summary>
        /// Shows ColorPickerDialog modally with this window as owner and hands it onApplyColor and
        /// the anchor element. Only when ShowDialog returns true is the chosen hex applied once
        /// more and onCommitted run. A cancelled dialog skips both. An exception from building or
        /// showing the dialog is caught and ignored, so the click ends without a save.
        /// </summary>
        private void PickCustomColor(string? currentHex, Action<string> onApplyColor, Action? onCommitted = null, FrameworkElement? anchorElement = null)
        {
            try
            {
                var pickerWindow = new LandaLor.Views.ColorPickerDialog(currentHex, onApplyColor, anchorElement)
                {
                    Owner = this
                };
                
                if (pickerWindow.ShowDialog() == true)
                {
                    onApplyColor(pickerWindow.SelectedColorHex);
                    onCommitted?.Invoke();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the font manager modally and passes InitializeAvailableFonts as a callback for the
        /// window to invoke. Exceptions are caught and ignored.
        /// </summary>
        private void OpenCustomFontManager_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var fontWindow = new LandaLor.Views.FontManagerWindow(() => InitializeAvailableFonts())
                {
                    Owner = this
                };
                fontWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mouse events promoted from a stylus are skipped, and an active touch drag
        /// (_welcomeTouchId) blocks mouse input so the two never drive the same drag state.
        /// </summary>
        private void WelcomeEditorItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null || _welcomeTouchId.HasValue) return;
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                // Pressing an element selects it, switches the settings panel to tab index 1 and
                // arms a Move drag.
                SelectedWelcomeGizmoTag = tag;
                SelectedWelcomeSettingsTab = 1;
                _gizmoDragMode = GizmoDragMode.Move;
                // Start positions are kept in two spaces. Grid coordinates feed the offset deltas,
                // and window coordinates feed the dead-zone test in WelcomeCanvas_MouseMove.
                // Leaving the dead zone unpassed lets a plain click select without moving anything
                // or pushing undo.
                _dragStartMousePos = e.GetPosition(WelcomeEditorGrid);
                _welcomeMouseDownScreenPos = e.GetPosition(this);
                _welcomeMouseExceededDeadZone = false;
                _welcomeDragPushedUndo = false;

                // Start state is captured before mouse capture, so every move event that follows
                // finds it in place.
                CaptureWelcomeMoveStart(tag);
                BeginWelcomeSnapDrag();

                // Capturing on the grid keeps MouseMove and MouseUp arriving there even when the
                // pointer leaves the element. Marking the event handled stops it bubbling further
                // up the element tree.
                WelcomeEditorGrid.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Drags the current selection from the move handle and requires both a selected tag and an
        /// event. Unlike a press on the element itself, the drag starts with no dead zone.
        /// </summary>
        private void GizmoMove_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null || _welcomeTouchId.HasValue) return;
            if (string.IsNullOrEmpty(_selectedWelcomeGizmoTag) || SelectedEvent == null) return;
            _gizmoDragMode = GizmoDragMode.Move;
            _dragStartMousePos = e.GetPosition(WelcomeEditorGrid);
            _welcomeMouseDownScreenPos = e.GetPosition(this);
            _welcomeMouseExceededDeadZone = true; // Gizmo operations execute immediately
            _welcomeDragPushedUndo = false;

            CaptureWelcomeMoveStart(_selectedWelcomeGizmoTag);
            BeginWelcomeSnapDrag();

            // Highlights the move handle for the length of the drag. WelcomeCanvas_MouseUp turns
            // it off again.
            SetWelcomeMoveHandleActive(true);
            WelcomeEditorGrid.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Starts a resize from a corner handle. Hand mode blocks it, which the move and rotate
        /// handles do not check.
        /// </summary>
        private void GizmoCorner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null || _welcomeTouchId.HasValue || _welcomeHandMode) return;
            if (string.IsNullOrEmpty(_selectedWelcomeGizmoTag) || SelectedEvent == null) return;
            _gizmoDragMode = GizmoDragMode.Resize;
            _dragStartMousePos = e.GetPosition(WelcomeEditorGrid);
            _welcomeMouseDownScreenPos = e.GetPosition(this);
            _welcomeMouseExceededDeadZone = true; // Immediate drag on handles
            _welcomeDragPushedUndo = false;
            
            // The handle's Tag says which corner was grabbed. Without a string Tag, the resize
            // start values are not captured again.
            if (sender is FrameworkElement fe && fe.Tag is string handleTag)
            {
                CaptureWelcomeResizeStart(_dragStartMousePos, handleTag);
            }
            WelcomeEditorGrid.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Starts a rotation. Unlike move and resize, no grid start position is stored, because
        /// rotation is measured as an angle around _gizmoCenterPoint.
        /// </summary>
        private void GizmoRotate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null || _welcomeTouchId.HasValue) return;
            if (string.IsNullOrEmpty(_selectedWelcomeGizmoTag) || SelectedEvent == null) return;
            _gizmoDragMode = GizmoDragMode.Rotate;
            _welcomeMouseDownScreenPos = e.GetPosition(this);
            _welcomeMouseExceededDeadZone = true;
            _welcomeDragPushedUndo = false;

            FrameworkElement? targetItem = _selectedWelcomeGizmoTag switch
            {
                "Lock" => WelcomeEditorLockItem,
                "Album" => WelcomeEditorAlbumItem,
                _ => null
            };

            if (targetItem != null)
            {
                // Converts the element's centre from its own coordinates into grid coordinates, so
                // the centre and the mouse positions share one space.
                _gizmoCenterPoint = targetItem.TranslatePoint(new Point(targetItem.ActualWidth / 2, targetItem.ActualHeight / 2), WelcomeEditorGrid);
                var v = e.GetPosition(WelcomeEditorGrid) - _gizmoCenterPoint;
                // Atan2 gives the pointer angle in radians, converted here to degrees. Grid Y
                // grows downward, so larger angles turn clockwise. A pointer at (0, 50) from the
                // centre gives 90.
                _startMouseAngle = Math.Atan2(v.Y, v.X) * 180.0 / Math.PI;
                _startRotation = _selectedWelcomeGizmoTag switch
                {
                    "Logo" => SelectedEvent.WelcomeLogoRotation,
                    "Lock" => SelectedEvent.AdminLockRotation,
                    "Album" => SelectedEvent.WelcomeRecentAlbumRotation,
                    _ => 0
                };
            }
            WelcomeEditorGrid.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Clicking empty canvas clears the selection by assigning the backing field directly, not
        /// the SelectedWelcomeGizmoTag property. It then hides the gizmo, snap lines and HUD.
        /// </summary>
        private void WelcomeCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null || _welcomeTouchId.HasValue) return;
            _selectedWelcomeGizmoTag = null;
            if (WelcomeGizmoCanvas != null) WelcomeGizmoCanvas.Visibility = Visibility.Hidden;
            ClearWelcomeSnapLines();
            HideWelcomeGizmoHud();
        }

        /// <summary>
        /// Moves are ignored unless a drag is armed, a tag is selected and an event exists.
        /// </summary>
        private void WelcomeCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null || _welcomeTouchId.HasValue) return;
            if (_gizmoDragMode == GizmoDragMode.None || string.IsNullOrEmpty(_selectedWelcomeGizmoTag) || SelectedEvent == null) return;

            if (!_welcomeMouseExceededDeadZone)
            {
                // Dead zone of 3.5 units in window coordinates. A move of (2, 2) has length 2.83
                // and is ignored, while (3, 2) has length 3.61 and starts the drag. Once passed,
                // the dead zone stays open until mouse-up.
                if ((e.GetPosition(this) - _welcomeMouseDownScreenPos).Length < 3.5) return;
                _welcomeMouseExceededDeadZone = true;
            }

            // Exactly one snapshot is pushed per drag, on its first real move, so the whole drag
            // undoes as one step. A click that never moves pushes none. The action name comes from
            // the drag mode.
            if (!_welcomeDragPushedUndo)
            {
                _welcomeDragPushedUndo = true;
                string actionName = _gizmoDragMode switch
                {
                    GizmoDragMode.Resize => "Đổi kích thước",
                    GizmoDragMode.Rotate => "Xoay phần tử",
                    _ => "Di chuyển phần tử",
                };
                PushWelcomeUndoSnapshot(actionName, false);
            }

            ApplyWelcomeGizmoPosition(e.GetPosition(WelcomeEditorGrid));
        }

        /// <summary>
        /// Called on every drag move with the pointer in grid coordinates. All modes measure from
        /// the values captured at drag start rather than the previous event, so rounding never
        /// builds up over a long drag.
        /// </summary>
        private void ApplyWelcomeGizmoPosition(Point curPos)
        {
            if (_gizmoDragMode == GizmoDragMode.None || string.IsNullOrEmpty(_selectedWelcomeGizmoTag) || SelectedEvent == null) return;

            // Precision mode scales pointer movement by a quarter, in both move and rotate.
            double sensitivity = _welcomePrecisionMode ? 0.25 : 1.0;

            if (_gizmoDragMode == GizmoDragMode.Move)
            {
                // The delta is scaled before it is added to the start offset. For a start offset
                // of 10, a 9-unit move in precision mode gives 9 × 0.25 = 2.25, so 10 + 2.25
                // rounds to 12.
                double rawDeltaX = (curPos.X - _dragStartMousePos.X) * sensitivity;
                double rawDeltaY = (curPos.Y - _dragStartMousePos.Y) * sensitivity;
                int newOffsetX = (int)Math.Round(_startOffsetX + rawDeltaX);
                int newOffsetY = (int)Math.Round(_startOffsetY + rawDeltaY);

                // Smart snap may adjust both offsets through ref before they are stored. The HUD
                // therefore shows the snapped values.
                ApplyWelcomeSmartSnap(_selectedWelcomeGizmoTag!, ref newOffsetX, ref newOffsetY);
                SetWelcomeItemOffset(_selectedWelcomeGizmoTag!, newOffsetX, newOffsetY);
                UpdateWelcomeGizmo();
                ShowWelcomeGizmoHudForBox($"X: {newOffsetX} · Y: {newOffsetY}", false);
            }
            else if (_gizmoDragMode == GizmoDragMode.Resize)
            {
                // One diagonal scale factor is applied to both start dimensions, which keeps the
                // aspect ratio. A start width of 80 at scale 1.5 gives 120.
                double scale = ComputeWelcomeDiagonalScale(curPos);
                int newW = (int)Math.Round(_startWidth * scale);
                int newH = (int)Math.Round(_startHeight * scale);

                string displayStr;
                switch (_selectedWelcomeGizmoTag)
                {
                    // For text elements the scaled width becomes the font size, clamped to 10–320.
                    // A width of 400 stores 320, and the height is not used.
                    case "Title": { int v = Math.Clamp(newW, 10, 320); SelectedEvent.WelcomeTitleFontSize = v; displayStr = $"Cỡ chữ: {v} px"; break; }
                    case "Subtitle": { int v = Math.Clamp(newW, 10, 320); SelectedEvent.WelcomeSubtitleFontSize = v; displayStr = $"Cỡ chữ: {v} px"; break; }
                    // "Wedding" and "Bride" both resize the bride text.
                    case "Bride": case "Wedding": { int v = Math.Clamp(newW, 10, 320); SelectedEvent.WelcomeBrideFontSize = v; displayStr = $"Cỡ chữ: {v} px"; break; }
                    case "Amp": { int v = Math.Clamp(newW, 10, 320); SelectedEvent.WelcomeAmpFontSize = v; displayStr = $"Cỡ chữ: {v} px"; break; }
                    case "Groom": { int v = Math.Clamp(newW, 10, 320); SelectedEvent.WelcomeGroomFontSize = v; displayStr = $"Cỡ chữ: {v} px"; break; }
                    case "Date": { int v = Math.Clamp(newW, 10, 320); SelectedEvent.WelcomeDateFontSize = v; displayStr = $"Cỡ chữ: {v} px"; break; }
                    case "Cta": { int v = Math.Clamp(newW, 10, 320); SelectedEvent.WelcomeCtaFontSize = v; displayStr = $"Cỡ chữ: {v} px"; break; }
                    case "Lock":
                    {
                        // The lock icon stores a single size clamped to 30–240.
                        int v = Math.Clamp(newW, 30, 240);
                        SelectedEvent.AdminLockSize = v;
                        displayStr = $"Kích thước: {v} px";
                        break;
                    }
                    case "Album":
                    {
                        // The album is the only element that stores both dimensions, each clamped
                        // to 60–420 on its own.
                        int v1 = Math.Clamp(newW, 60, 420);
                        int v2 = Math.Clamp(newH, 60, 420);
                        SelectedEvent.WelcomeRecentAlbumWidth = v1;
                        SelectedEvent.WelcomeRecentAlbumHeight = v2;
                        displayStr = $"{v1} × {v2} px";
                        break;
                    }
                    // Other tags store nothing and only show the computed width in the HUD.
                    default: displayStr = $"{newW} px"; break;
                }

                UpdateWelcomeGizmo();
                ShowWelcomeGizmoHudForBox(displayStr, false);
            }
            else if (_gizmoDragMode == GizmoDragMode.Rotate)
            {
                var v = curPos - _gizmoCenterPoint;
                double currentMouseAngle = Math.Atan2(v.Y, v.X) * 180.0 / Math.PI;
                // The angle change since drag start is scaled by the sensitivity and added to the
                // rotation held at drag start.
                double rawAngleDelta = (currentMouseAngle - _startMouseAngle) * sensitivity;
                
                // The loops wrap the result into −180…180. A start of 170 plus a change of 20
                // gives 190, which wraps to −170.
                int newRotation = (int)Math.Round(_startRotation + rawAngleDelta);
                while (newRotation > 180) newRotation -= 360;
                while (newRotation < -180) newRotation += 360;

                // With Shift held, the angle snaps to the nearest multiple of 15. For 37, 37 / 15
                // = 2.47 rounds to 2, which gives 30.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    newRotation = (int)(Math.Round(newRotation / 15.0) * 15.0);
                }
                else
                {
                    // Without Shift, angles within 3 degrees of 0, 90, −90 or ±180 snap to that
                    // angle. −178 is 2 away from 180 in size, so it becomes 180.
                    if (Math.Abs(newRotation) <= 3) newRotation = 0;
                    else if (Math.Abs(newRotation - 90) <= 3) newRotation = 90;
                    else if (Math.Abs(newRotation + 90) <= 3) newRotation = -90;
                    else if (Math.Abs(Math.Abs(newRotation) - 180) <= 3) newRotation = 180;
                }

                // Only Logo, Lock and Album store a rotation. Any other tag only shows the angle
                // in the HUD.
                switch (_selectedWelcomeGizmoTag)
                {
                    case "Logo": SelectedEvent.WelcomeLogoRotation = newRotation; break;
                    case "Lock": SelectedEvent.AdminLockRotation = newRotation; break;
                    case "Album": SelectedEvent.WelcomeRecentAlbumRotation = newRotation; break;
                }
                UpdateWelcomeGizmo();
                ShowWelcomeGizmoHudForBox($"Xoay: {newRotation}°", false);
            }
        }

        /// <summary>
        /// Snap lines, HUD and the move-handle highlight are cleared on every mouse-up, even when
        /// no drag was running.
        /// </summary>
        private void WelcomeCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ClearWelcomeSnapLines();
            HideWelcomeGizmoHud();
            SetWelcomeMoveHandleActive(false);
            if (_gizmoDragMode != GizmoDragMode.None)
            {
                // The undo flag doubles as the "something changed" marker. A click that never
                // passed the dead zone releases capture without saving.
                bool hadRealChange = _welcomeDragPushedUndo;
                
                _gizmoDragMode = GizmoDragMode.None;
                _welcomeMouseExceededDeadZone = false;
                _welcomeDragPushedUndo = false;
                // Capture is released only when a drag was armed, which is exactly when one of the
                // MouseDown handlers took it.
                WelcomeEditorGrid.ReleaseMouseCapture();
                if (hadRealChange)
                {
                    SaveEvents();
                }
            }
        }
    }
}
