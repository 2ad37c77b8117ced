/*
 * Handles the property panel and toolbar actions of the layout editor for whichever item is
 * selected: text style, text and outline colour, opacity, outline width, position, size and
 * rotation, aspect presets, and adding photo slots, sticker images and crops. The selection is
 * kept in two fields that must stay in step: _selectedItem is the model and _selectedVisual is its
 * element on the canvas. Most handlers follow the same order. They check the guard, save an undo
 * state, change the model, and then either patch the live visual directly or rebuild the canvas
 * and reselect. While code writes to an input box, the _isUpdatingUi flag is set so that the box's
 * own change handler does not loop back into the model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandaLor.Controls;
using LandaLor.Services;
using LandaLor.Models;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace LandaLor.Views
{
    public partial class PhotoLayoutEditorView : UserControl
    {
        /// <summary>
        /// Rounds the corners of an image wrapper. The radius is a percentage of the shorter
        /// rendered side, capped at half of that side. The inner child is clipped with the radius
        /// reduced by the border thickness so it follows the rounded edge. Example: 200×120
        /// rendered at 10% gives a corner of 12; with a border of 4 the clip is a 192×112 rectangle
        /// with radius 8.
        /// </summary>
        private static void ApplyImageVisualClipAndCorner(System.Windows.Controls.Border imgWrap, TemplateItemModel item, double renderW, double renderH)
        {
            if (imgWrap == null) return;
            // Math.Max(0, …) stops negative sizes from reaching the percentage maths. Percentages
            // of 0.1 or less, and sides of 1 or less, give square corners.
            double shortSide = Math.Max(0, Math.Min(renderW, renderH));
            double corner = item.CornerRadiusPercent > 0.1 && shortSide > 1
                ? Math.Clamp(shortSide * (item.CornerRadiusPercent / 100.0), 0, shortSide / 2)
                : 0;
            imgWrap.CornerRadius = new CornerRadius(corner);

            // With no UIElement child, only the border's own corner is set and nothing is clipped.
            if (imgWrap.Child is not System.Windows.UIElement innerChild) return;
            // Only the left thickness is read, so the inner size is worked out as if all four
            // sides were that thick.
            double t = imgWrap.BorderThickness.Left;
            // The floor of 1 keeps the clip rectangle positive when the border is thicker than
            // half the rendered size.
            double innerW = Math.Max(1, renderW - t * 2);
            double innerH = Math.Max(1, renderH - t * 2);
            double innerCorner = Math.Max(0, corner - t);
            // Below half a unit the clip is removed entirely rather than set to a rectangle with
            // almost no rounding.
            innerChild.Clip = innerCorner > 0.5
                ? new RectangleGeometry(new Rect(0, 0, innerW, innerH), innerCorner, innerCorner)
                : null;
        }
        /// <summary>
        /// Copies an imported picture into a "stickers" folder under AppPaths.UserFramesRoot and
        /// returns the new path, so the layout points at the copy rather than the user's original
        /// file. File.Copy is called with overwrite set to true, but with GUID-based names a clash
        /// is not expected.
        /// </summary>
        private string CopyStickerAssetToPersistentStore(string sourceFilePath)
        {
            string stickerDir = Path.Combine(AppPaths.UserFramesRoot, "stickers");
            // CreateDirectory does nothing when the folder already exists, so this is safe to call
            // on every import.
            Directory.CreateDirectory(stickerDir);
            string ext = Path.GetExtension(sourceFilePath);
            // A source with no extension is saved with .png.
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            // The "N" format writes the GUID as 32 hex digits without hyphens, giving names like
            // sticker-<32 hex>.png.
            string name = $"sticker-{Guid.NewGuid():N}{ext}";
            string dest = Path.Combine(stickerDir, name);
            File.Copy(sourceFilePath, dest, true);
            return dest;
        }

        // ──────────────────────────────────────────────
        // Điều chỉnh cỡ chữ (TextFontSize)
        // ──────────────────────────────────────────────
        private void TextFontSize_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only text items react. Ctrl raises the step from 2 to 10. Only the sign of Delta is
            // used, so one wheel notch is always one step; for example size 36 with Ctrl and wheel
            // up becomes 46.
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            double increment = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control ? 10.0 : 2.0;
            double delta = e.Delta > 0 ? 1.0 : -1.0;
            // Wheel changes are not recorded for undo one notch at a time.
            SetSelectedTextFontSize(_selectedItem.FontSize + delta * increment, saveUndo: false, updateTextBox: true, updateSlider: true);
            // Marking the preview event handled stops the wheel from also reaching the controls
            // that would normally receive it.
            e.Handled = true;
        }

        private void TextFontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider moves made by code during a UI sync are ignored through _isUpdatingUi, so
            // syncing does not write the same size back.
            if (_isUpdatingUi || _selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            SetSelectedTextFontSize(e.NewValue, saveUndo: false, updateTextBox: true, updateSlider: false);
        }

        private void TextBold_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            // The undo state is saved before the toggle so that undo brings back the previous bold
            // value; italic and underline follow the same order.
            SaveUndoState("Chữ đậm");
            _selectedItem.IsBold = !_selectedItem.IsBold;
            UpdateTextStyleButtonHighlights();
            // Style toggles change the text's size, so the box is refitted to it. Alignment below
            // only needs a live update without a refit.
            ApplyLiveTextVisualUpdate(autoFitBox: true);
        }

        private void TextItalic_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            SaveUndoState("Chữ nghiêng");
            _selectedItem.IsItalic = !_selectedItem.IsItalic;
            UpdateTextStyleButtonHighlights();
            ApplyLiveTextVisualUpdate(autoFitBox: true);
        }

        private void TextUnderline_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            SaveUndoState("Gạch chân");
            _selectedItem.IsUnderline = !_selectedItem.IsUnderline;
            UpdateTextStyleButtonHighlights();
            ApplyLiveTextVisualUpdate(autoFitBox: true);
        }

        private void TextAlignLeft_Click(object sender, RoutedEventArgs e) => SetTextAlignment(TextAlignment.Left);
        private void TextAlignCenter_Click(object sender, RoutedEventArgs e) => SetTextAlignment(TextAlignment.Center);
        private void TextAlignRight_Click(object sender, RoutedEventArgs e) => SetTextAlignment(TextAlignment.Right);

        /// <summary>
        /// Shared by the three alignment buttons; each change is its own undo step.
        /// </summary>
        private void SetTextAlignment(TextAlignment align)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            SaveUndoState("Căn lề văn bản");
            _selectedItem.TextAlignment = align;
            UpdateTextStyleButtonHighlights();
            ApplyLiveTextVisualUpdate(autoFitBox: false);
        }

        private void TextColorSwatch_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            // The swatch colour comes from the button's Tag as a hex string; buttons without a
            // string Tag do nothing.
            if (sender is Button btn && btn.Tag is string hex)
            {
                ApplyTextColorHex(hex, saveUndo: true);
            }
        }

        private void PickTextColor_Click(object sender, RoutedEventArgs e)
        {
            OpenLayoutTextColorPicker(sender as FrameworkElement);
        }

        private void PickTextColorPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OpenLayoutTextColorPicker(sender as FrameworkElement);
        }

        /// <summary>
        /// Makes a whole colour-picking session one undo step. All items are cloned before the
        /// dialog opens, and each colour the dialog reports is applied live without saving undo.
        /// Only when the dialog returns true is the earlier snapshot pushed and the redo stack
        /// cleared.
        /// </summary>
        private void OpenLayoutTextColorPicker(FrameworkElement? anchor)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            var c = _selectedItem.TextColor;
            // Alpha is dropped here, so the picker always starts from #RRGGBB; for example
            // (255,136,0) becomes #FF8800.
            string currentHex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            var undoSnapshot = _design.Items.Select(i => i.Clone()).ToList();

            var dialog = new ColorPickerDialog(currentHex, hex => ApplyTextColorHex(hex, saveUndo: false), anchor)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
            {
                _undoStack.Push(undoSnapshot);
                _redoStack.Clear();
                // The final colour is applied again after the snapshot is pushed, so the model
                // ends on the colour the dialog returned.
                ApplyTextColorHex(dialog.SelectedColorHex, saveUndo: false);
                UpdateUndoRedoButtons();
            }
        }

        private void TextColorHex_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUi || _selectedItem == null || _selectedItem.Type != TemplateElementType.Text || TxtTextColorHex == null) return;
            // Partial text while typing is rejected inside ApplyTextColorHex, so only complete
            // codes change the item.
            ApplyTextColorHex(TxtTextColorHex.Text, saveUndo: false);
        }

        /// <summary>
        /// Accepts "#RRGGBB" or "#AARRGGBB", with or without the leading "#"; for example " ff8800
        /// " becomes "#ff8800". Any other length returns with no change. Text that ColorConverter
        /// cannot parse throws and is swallowed by the catch, leaving the item as it was.
        /// </summary>
        private void ApplyTextColorHex(string hex, bool saveUndo)
        {
            if (_selectedItem == null) return;
            try
            {
                string normalized = hex.Trim();
                if (!normalized.StartsWith("#")) normalized = "#" + normalized;
                if (normalized.Length != 7 && normalized.Length != 9) return;
                
                var color = (Color)ColorConverter.ConvertFromString(normalized);
                // Undo is saved only after the colour has parsed, so invalid input never adds an
                // undo entry.
                if (saveUndo) SaveUndoState("Đổi màu chữ");
                _selectedItem.TextColor = color;

                // The flag is raised while the hex box and preview are written, so
                // TextColorHex_Changed ignores the write instead of applying it again.
                _isUpdatingUi = true;
                // The box is written only when its text differs, which avoids raising a
                // TextChanged event while the user types the same value.
                if (TxtTextColorHex != null && TxtTextColorHex.Text != normalized)
                    TxtTextColorHex.Text = normalized;
                if (BorderTextColorPreview != null)
                    BorderTextColorPreview.Background = new SolidColorBrush(color);
                _isUpdatingUi = false;

                ApplyLiveTextVisualUpdate(autoFitBox: false);
            }
            catch { }
        }

        // ──────────────────────────────────────────────
        // Tối ưu Slider / Thuộc tính Live Visual
        // ──────────────────────────────────────────────
        private void TglKeepAspect_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUi || _selectedItem == null) return;
            // Keeping the aspect ratio changes only how later resizes behave. It is not recorded
            // for undo and needs no redraw.
            _selectedItem.KeepAspectRatio = TglKeepAspect.IsChecked;
        }

        private void TglDropShadow_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUi || _selectedItem == null) return;
            // A shadow change rebuilds the whole canvas instead of patching the visual, then
            // reselects the item.
            SaveUndoState("Đổ bóng");
            _selectedItem.HasShadow = TglDropShadow.IsChecked;
            RebuildCanvas(preserveSelection: true);
        }

        private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUi || _selectedItem == null) return;
            // The slider runs from 0 to 100 and the model stores 0 to 1; for example 45 becomes
            // 0.45, shown as "45%". No undo is saved here.
            double normalized = Math.Clamp(e.NewValue / 100.0, 0.0, 1.0);
            _selectedItem.Opacity = normalized;
            if (TxtOpacityVal != null)
            {
                TxtOpacityVal.Text = $"{Math.Round(e.NewValue)}%";
            }

            // Thay đổi trực tiếp độ mờ của Visual cục bộ để cực kỳ mượt
            if (_selectedVisual != null)
            {
                // Only the existing visual's opacity is set, with no canvas rebuild, so dragging
                // the slider stays smooth.
                _selectedVisual.Opacity = normalized;
            }
        }

        /// <summary>
        /// One handler serves the X, Y, width and height boxes, and the sender decides which field
        /// changes. The aspect ratio is taken from the size before the edit, with both sides
        /// floored at CornerSnapMargin so the division never uses zero. Edits here are not recorded
        /// for undo, and any exception is swallowed.
        /// </summary>
        private void PosDimension_Changed(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (_isUpdatingUi || _selectedItem == null || _selectedVisual == null) return;
                double prevW = Math.Max(CornerSnapMargin, _selectedItem.Width);
                double prevH = Math.Max(CornerSnapMargin, _selectedItem.Height);
                double aspect = prevH / prevW;

                if (sender == TxtPosX && TxtPosX != null)
                {
                    // ParseDimension receives the current value as its second argument.
                    _selectedItem.X = ParseDimension(TxtPosX.Text, _selectedItem.X);
                }
                else if (sender == TxtPosY && TxtPosY != null)
                {
                    _selectedItem.Y = ParseDimension(TxtPosY.Text, _selectedItem.Y);
                }
                else if (sender == TxtSizeW && TxtSizeW != null)
                {
                    double newW = Math.Max(CornerSnapMargin, ParseDimension(TxtSizeW.Text, _selectedItem.Width));
                    _selectedItem.Width = newW;
                    // QR codes always keep their ratio, even when KeepAspectRatio is off. Example:
                    // 300×200 with the width typed as 450 gives an aspect of 0.667 and a height of
                    // 300.
                    if (_selectedItem.KeepAspectRatio || _selectedItem.Type == TemplateElementType.QrCode)
                    {
                        _selectedItem.Height = Math.Max(CornerSnapMargin, Math.Round(newW * aspect));
                        // The flag stops writing the height box from running this handler again
                        // for TxtSizeH and recomputing the width.
                        _isUpdatingUi = true;
                        if (TxtSizeH != null) TxtSizeH.Text = FormatDimension(_selectedItem.Height);
                        _isUpdatingUi = false;
                    }
                }
                else if (sender == TxtSizeH && TxtSizeH != null)
                {
                    double newH = Math.Max(CornerSnapMargin, ParseDimension(TxtSizeH.Text, _selectedItem.Height));
                    _selectedItem.Height = newH;
                    if (_selectedItem.KeepAspectRatio || _selectedItem.Type == TemplateElementType.QrCode)
                    {
                        // The aspect is floored at 0.01 before dividing. Example: 300×200 with the
                        // height typed as 100 gives round(100 / 0.667) = 150 for the width.
                        _selectedItem.Width = Math.Max(CornerSnapMargin, Math.Round(newH / Math.Max(0.01, aspect)));
                        _isUpdatingUi = true;
                        if (TxtSizeW != null) TxtSizeW.Text = FormatDimension(_selectedItem.Width);
                        _isUpdatingUi = false;
                    }
                }

                // After any field changes, the visual is moved and resized and the selection
                // adorner is redrawn to match.
                UpdateVisualPosition(_selectedVisual, _selectedItem);
                UpdateAdorner();
            }
            catch { }
        }

        private void Rotate_Changed(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (_isUpdatingUi || _selectedItem == null || _selectedVisual == null || TxtRotate == null) return;
                // Parsing uses the invariant culture so "12.5" reads the same on every system
                // locale. Text that does not parse, such as "12,5", leaves the rotation unchanged.
                if (double.TryParse(TxtRotate.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double val))
                {
                    // NumberStyles.Float lets "NaN" and "Infinity" parse, so they are rejected here
                    // before they reach the transform.
                    if (double.IsNaN(val) || double.IsInfinity(val)) return;
                    _selectedItem.Rotation = val;
                    UpdateVisualPosition(_selectedVisual, _selectedItem);
                    UpdateAdorner();
                }
            }
            catch { }
        }

        private void RotateReset0_Click(object sender, RoutedEventArgs e)
        {
            // Locked items ignore the rotate buttons. SyncSelectedPropertiesToUi afterwards
            // refreshes the inputs to show the new angle.
            if (_selectedItem == null || _selectedVisual == null || _selectedItem.IsLocked) return;
            SaveUndoState("Đặt góc 0°");
            _selectedItem.Rotation = 0;
            UpdateVisualPosition(_selectedVisual, _selectedItem);
            SyncSelectedPropertiesToUi();
            UpdateAdorner();
        }

        private void RotateStep90_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedVisual == null || _selectedItem.IsLocked) return;
            SaveUndoState("Xoay +90°");
            // The remainder keeps a growing angle below 360; for example 300 becomes 30. A
            // negative start stays negative until it passes zero, for example -45 becomes 45.
            _selectedItem.Rotation = (_selectedItem.Rotation + 90.0) % 360.0;
            UpdateVisualPosition(_selectedVisual, _selectedItem);
            SyncSelectedPropertiesToUi();
            UpdateAdorner();
        }

        private void SlotNumber_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi || _selectedItem == null || _selectedItem.Type != TemplateElementType.PhotoSlot) return;
            SaveUndoState("Đổi thứ tự ảnh");
            // The combo index starts at 0 and slot numbers start at 1, so index 2 gives "Photo 3".
            // The canvas is then rebuilt so the slot shows its new number.
            _selectedItem.SlotIndex = CmbSlotNumber.SelectedIndex + 1;
            _selectedItem.Name = $"Photo {_selectedItem.SlotIndex}";
            RebuildCanvas(preserveSelection: true);
        }

        /// <summary>
        /// Sets the outline width live without saving undo. The colour row is shown only above 0.1.
        /// Widths are stored in layout units and multiplied by _canvasDisplayScale for the screen;
        /// for example 3 at a scale of 0.5 draws 1.5.
        /// </summary>
        private void StrokeWidth_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUi || _selectedItem == null) return;
            _selectedItem.StrokeWidth = e.NewValue;
            if (TxtStrokeVal != null)
            {
                TxtStrokeVal.Text = $"{(int)Math.Round(e.NewValue)} px";
            }
            if (PanelStrokeColorRow != null)
            {
                PanelStrokeColorRow.Visibility = e.NewValue > 0.1 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (_selectedItem.Type == TemplateElementType.Text && _selectedVisual is OutlinedTextVisual otv)
            {
                otv.StrokeBrush = new SolidColorBrush(ResolveEffectiveStrokeColor(_selectedItem));
                otv.StrokeWidth = Math.Max(0, e.NewValue * _canvasDisplayScale);
                // An outline changes how much room the text needs, so the box is refitted and then
                // repositioned before the adorner is redrawn.
                FitTextBoxToContent(_selectedItem, preserveAnchor: true);
                UpdateVisualPosition(_selectedVisual, _selectedItem);
                UpdateAdorner();
            }
            else if (_selectedVisual is Border bdr)
            {
                // For bordered visuals, 0.1 or less means a transparent brush, so no outline
                // shows.
                bdr.BorderBrush = e.NewValue > 0.1 ? new SolidColorBrush(ResolveEffectiveStrokeColor(_selectedItem)) : Brushes.Transparent;
                bdr.BorderThickness = new Thickness(e.NewValue * _canvasDisplayScale);
            }
        }

        private void StrokeColorSwatch_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null) return;
            if (sender is Button btn && btn.Tag is string hex)
            {
                // Swatch clicks save undo. Typed hex and live picker updates do not.
                ApplyStrokeColorHex(hex, saveUndo: true);
            }
        }

        private void StrokeColorHex_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUi || _selectedItem == null || TxtStrokeColorHex == null) return;
            ApplyStrokeColorHex(TxtStrokeColorHex.Text, saveUndo: false);
        }

        private void PickStrokeColor_Click(object sender, RoutedEventArgs e)
        {
            OpenLayoutStrokeColorPicker(sender as FrameworkElement);
        }

        private void PickStrokeColorPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OpenLayoutStrokeColorPicker(sender as FrameworkElement);
        }

        /// <summary>
        /// Works like the text colour picker: a cloned snapshot taken before the dialog is pushed
        /// only when the dialog returns true. The starting colour comes from
        /// ResolveEffectiveStrokeColor rather than directly from StrokeColor.
        /// </summary>
        private void OpenLayoutStrokeColorPicker(FrameworkElement? anchor)
        {
            if (_selectedItem == null) return;
            var c = ResolveEffectiveStrokeColor(_selectedItem);
            string currentHex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            var undoSnapshot = _design.Items.Select(i => i.Clone()).ToList();

            var dialog = new ColorPickerDialog(currentHex, hex => ApplyStrokeColorHex(hex, saveUndo: false), anchor)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
            {
                _undoStack.Push(undoSnapshot);
                _redoStack.Clear();
                ApplyStrokeColorHex(dialog.SelectedColorHex, saveUndo: false);
                UpdateUndoRedoButtons();
            }
        }

        /// <summary>
        /// Uses the same rule as ApplyTextColorHex: only 7- or 9-character codes are accepted, and
        /// parse failures are swallowed. Unlike the text path, it patches the brush of the existing
        /// visual only, with no refit or rebuild.
        /// </summary>
        private void ApplyStrokeColorHex(string hex, bool saveUndo)
        {
            if (_selectedItem == null) return;
            try
            {
                string normalized = hex.Trim();
                if (!normalized.StartsWith("#")) normalized = "#" + normalized;
                if (normalized.Length != 7 && normalized.Length != 9) return;
                
                var color = (Color)ColorConverter.ConvertFromString(normalized);
                if (saveUndo) SaveUndoState("Đổi màu viền");
                _selectedItem.StrokeColor = color;

                _isUpdatingUi = true;
                if (TxtStrokeColorHex != null && TxtStrokeColorHex.Text != normalized)
                    TxtStrokeColorHex.Text = normalized;
                if (BorderStrokeColorPreview != null)
                    BorderStrokeColorPreview.Background = new SolidColorBrush(color);
                _isUpdatingUi = false;

                // Text uses the outline brush of the text visual. Any other item whose visual is a
                // Border gets its border brush changed.
                if (_selectedItem.Type == TemplateElementType.Text && _selectedVisual is OutlinedTextVisual otv)
                {
                    otv.StrokeBrush = new SolidColorBrush(color);
                }
                else if (_selectedVisual is Border bdr)
                {
                    bdr.BorderBrush = new SolidColorBrush(color);
                }
            }
            catch { }
        }

        private void AutoFit32_Click(object sender, RoutedEventArgs e) => ApplyAspectRatio(3, 2, "Khớp 3:2");
        private void AutoFit43_Click(object sender, RoutedEventArgs e) => ApplyAspectRatio(4, 3, "Khớp 4:3");
        private void AutoFitSquare_Click(object sender, RoutedEventArgs e) => ApplyAspectRatio(1, 1, "Khớp hình vuông 1:1");

        /// <summary>
        /// Keeps the current orientation. The longer side stays and the shorter side is recomputed.
        /// Example 3:2: 600×500 becomes 600×400, and 400×700 becomes 467×700. For 1:1 both sides
        /// take the rounded smaller side.
        /// </summary>
        private void ApplyAspectRatio(double longSide, double shortSide, string undoLabel)
        {
            if (_selectedItem == null || _selectedVisual == null || _selectedItem.IsLocked) return;
            SaveUndoState(undoLabel);
            
            // A tolerance is used instead of == because the ratio arguments are doubles.
            if (Math.Abs(longSide - shortSide) < 0.001)
            {
                double sq = Math.Round(Math.Min(_selectedItem.Width, _selectedItem.Height));
                _selectedItem.Width = sq;
                _selectedItem.Height = sq;
            }
            else if (_selectedItem.Width >= _selectedItem.Height)
            {
                _selectedItem.Height = Math.Round(_selectedItem.Width * shortSide / longSide);
            }
            else
            {
                _selectedItem.Width = Math.Round(_selectedItem.Height * shortSide / longSide);
            }
            UpdateVisualPosition(_selectedVisual, _selectedItem);
            SyncSelectedPropertiesToUi();
            UpdateAdorner();
        }

        private void FitToCanvas_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedVisual == null || _selectedItem.IsLocked) return;
            SaveUndoState("Tràn khổ giấy");
            // Covers the whole canvas in layout units and clears rotation, so the box lines up
            // exactly with the page edges.
            _selectedItem.X = 0;
            _selectedItem.Y = 0;
            _selectedItem.Width = _design.CanvasWidth;
            _selectedItem.Height = _design.CanvasHeight;
            _selectedItem.Rotation = 0;
            UpdateVisualPosition(_selectedVisual, _selectedItem);
            SyncSelectedPropertiesToUi();
            UpdateAdorner();
        }

        /// <summary>
        /// Returns the smallest positive slot number not used by any photo slot, which fills gaps;
        /// for example used {1, 2, 4} gives 3. Duplicate slot numbers count once in the set.
        /// </summary>
        private int GetNextAvailableSlotIndex()
        {
            var used = _design.Items.Where(i => i.Type == TemplateElementType.PhotoSlot).Select(i => i.SlotIndex).ToHashSet();
            int idx = 1;
            while (used.Contains(idx)) idx++;
            return idx;
        }

        private void AddPhotoSlot_Click(object sender, RoutedEventArgs e)
        {
            SaveUndoState("Thêm ô ảnh");
            int newSlot = GetNextAvailableSlotIndex();
            // The new slot is 45% of the shorter canvas side wide, in a 3:2 landscape shape, and
            // centred. Example: a 1200×1800 canvas gives 540×360 at (330, 720).
            double slotW = Math.Round(Math.Min(_design.CanvasWidth, _design.CanvasHeight) * 0.45);
            double slotH = Math.Round(slotW * 2.0 / 3.0);
            double startX = Math.Round((_design.CanvasWidth - slotW) / 2.0);
            double startY = Math.Round((_design.CanvasHeight - slotH) / 2.0);

            var newItem = new TemplateItemModel
            {
                Name = $"Photo {newSlot}",
                Type = TemplateElementType.PhotoSlot,
                SlotIndex = newSlot,
                X = startX,
                Y = startY,
                Width = slotW,
                Height = slotH,
                Rotation = 0,
                KeepAspectRatio = false
            };

            // The slot is inserted just before the first image that is not a sticker, so that
            // image comes after it in the item list. With no such image the slot is appended.
            var bottomSticker = _design.Items.FirstOrDefault(i => i.Type == TemplateElementType.Image && !i.IsSticker);
            if (bottomSticker != null)
                _design.Items.Insert(_design.Items.IndexOf(bottomSticker), newItem);
            else
                _design.Items.Add(newItem);

            // Selection happens after the rebuild so it targets the rebuilt canvas.
            RebuildCanvas();
            SelectItem(newItem);
            SetRightTab(false);
        }

        /// <summary>
        /// Thêm ảnh / Sticker trang trí (hỗ trợ PNG/JPG/WEBP) từ máy, lưu vào thư mục bền vững.
        /// </summary>
        private void AddStickerImage_Click(object sender, RoutedEventArgs e)
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Chọn ảnh hoặc Sticker trang trí (PNG, JPG, WEBP...)",
                Filter = "Tệp ảnh (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Tất cả (*.*)|*.*"
            };
            // Cancelling, or a file that has disappeared, returns before anything is copied or any
            // undo state is saved.
            if (openDialog.ShowDialog() != true || !File.Exists(openDialog.FileName))
                return;

            try
            {
                // The bitmap is read from the copy, not the original. OnLoad reads all the pixels
                // at once and lets the file go, and Freeze makes the bitmap read-only.
                string persistedPath = CopyStickerAssetToPersistentStore(openDialog.FileName);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(persistedPath, UriKind.Absolute);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                double natW = Math.Max(1, bmp.PixelWidth);
                double natH = Math.Max(1, bmp.PixelHeight);
                // The width starts at 36% of the canvas, kept between 120 and 72% of the canvas,
                // and the height follows the picture's own ratio. If that height is over 65% of
                // the canvas, the height is capped and the width recomputed. Example on 1200×1800
                // with a 400×1200 picture: the width is 432 and the height 1296, which is over
                // 1170, so the size becomes 390×1170.
                double fitW = Math.Round(Math.Clamp(_design.CanvasWidth * 0.36, 120, _design.CanvasWidth * 0.72));
                double fitH = Math.Round(fitW * (natH / natW));
                if (fitH > _design.CanvasHeight * 0.65)
                {
                    fitH = Math.Round(_design.CanvasHeight * 0.65);
                    fitW = Math.Round(fitH * (natW / natH));
                }

                // Undo is saved only after the copy and the decode succeed, so a failed import
                // leaves no undo entry.
                SaveUndoState("Thêm ảnh / Sticker");
                var sticker = new TemplateItemModel
                {
                    Name = Path.GetFileNameWithoutExtension(openDialog.FileName),
                    Type = TemplateElementType.Image,
                    IsSticker = true,
                    ImagePath = persistedPath,
                    X = Math.Round(Math.Max(0, (_design.CanvasWidth - fitW) / 2.0)),
                    Y = Math.Round(Math.Max(0, (_design.CanvasHeight - fitH) / 2.0)),
                    Width = Math.Max(40, fitW),
                    Height = Math.Max(40, fitH),
                    KeepAspectRatio = true
                };
                // Stickers are appended, so they come last in the item list.
                _design.Items.Add(sticker);
                RebuildCanvas();
                SelectItem(sticker);
                SetRightTab(false);
                ShowToastNotification("Đã thêm ảnh '" + sticker.Name + "' — bạn có thể cắt, xoay, lật, bo góc!", isSuccess: true);
            }
            catch (Exception ex)
            {
                // Any failure, whether copying, decoding or sizing, is shown as a toast and the
                // design is left unchanged.
                ShowToastNotification("Không thể thêm ảnh: " + ex.Message, isSuccess: false);
            }
        }

        /// <summary>
        /// Only image items whose file still exists can be cropped. The crop dialog saves its
        /// output in the same stickers folder used for imports.
        /// </summary>
        private void CropSelectedImage_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Image ||
                string.IsNullOrWhiteSpace(_selectedItem.ImagePath) || !File.Exists(_selectedItem.ImagePath))
                return;

            string destDir = Path.Combine(AppPaths.UserFramesRoot, "stickers");
            var dialog = new ImageCropDialog(_selectedItem.ImagePath, destDir);
            var owner = Window.GetWindow(this);
            if (owner != null) dialog.Owner = owner;

            // The item changes only when the dialog returns true and its output file exists.
            // Otherwise nothing is recorded.
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.CroppedImagePath) && File.Exists(dialog.CroppedImagePath))
            {
                SaveUndoState("Cắt ảnh (Crop)");
                // The centre is noted before resizing so the cropped picture stays where the old
                // one was.
                double centerX = _selectedItem.X + _selectedItem.Width / 2.0;
                double centerY = _selectedItem.Y + _selectedItem.Height / 2.0;
                // The aspect is height divided by width, falling back to 1 when the reported width
                // is zero.
                double aspect = dialog.CroppedPixelWidth > 0 ? (double)dialog.CroppedPixelHeight / dialog.CroppedPixelWidth : 1.0;

                _selectedItem.ImagePath = dialog.CroppedImagePath;
                // Stickers, and images narrower than 95% of the canvas, are resized to the crop's
                // shape; wider non-sticker images keep their box. The height is the old width
                // times the aspect, kept between 40 and 95% of the canvas height, and the box is
                // recentred and kept on the canvas. Example: 400×300 at (100, 100) with an 800×400
                // crop becomes 400×200 at (100, 150).
                if (_selectedItem.IsSticker || _selectedItem.Width < _design.CanvasWidth * 0.95)
                {
                    double fitH = Math.Round(Math.Clamp(_selectedItem.Width * aspect, 40, _design.CanvasHeight * 0.95));
                    double fitW = Math.Round(fitH / Math.Max(0.05, aspect));
                    _selectedItem.Width = Math.Max(40, fitW);
                    _selectedItem.Height = Math.Max(40, fitH);
                    _selectedItem.X = Math.Round(Math.Clamp(centerX - _selectedItem.Width / 2.0, 0, Math.Max(0, _design.CanvasWidth - _selectedItem.Width)));
                    _selectedItem.Y = Math.Round(Math.Clamp(centerY - _selectedItem.Height / 2.0, 0, Math.Max(0, _design.CanvasHeight - _selectedItem.Height)));
                }

                // The item is held in a local before RebuildCanvas so that SelectItem gets this
                // item whatever the rebuild does to _selectedItem.
                var refreshed = _selectedItem;
                RebuildCanvas();
                SelectItem(refreshed);
                ShowToastNotification($"Đã cắt ảnh ({dialog.CroppedPixelWidth} × {dialog.CroppedPixelHeight} px)!", isSuccess: true);
            }
        }
    }
}
