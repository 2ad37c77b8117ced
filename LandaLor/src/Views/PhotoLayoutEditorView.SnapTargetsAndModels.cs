/*
 * Backs the photo layout editor by choosing which snap target a dragged coordinate should stick to
 * and by holding the models for layout list entries, unsaved design drafts and copied frame
 * background layers. TryFindSnap scores every SnapTarget within its threshold and returns the
 * lowest score, so canvas edges and centers win over other frames at a slightly greater distance.
 * EventLayoutItem raises PropertyChanged only when a value really changes, so bound list rows
 * refresh just for real edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandaLor.Models;

namespace LandaLor.Views
{
    /// <summary>
    /// Giao diện thiết kế và chỉnh sửa khung ảnh (Frame/Background) chuyên nghiệp bằng WPF C# dạng Fluid Tabs Ribbon chuẩn Layout.
    /// </summary>
    public partial class PhotoLayoutEditorView : UserControl
    {
        /// <summary>
        /// Matches a layout row against _currentTemplateId ignoring case, so ids that differ only
        /// in letter case still count as the selected template.
        /// </summary>
        private bool IsSelectedTemplate(EventLayoutItem l) =>
            string.Equals(l.Id, _currentTemplateId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// One candidate line for snapping: Pos is the coordinate to stick to, and the two flags
        /// choose the threshold and score weight TryFindSnap applies to it.
        /// </summary>
        private readonly struct SnapTarget
        {
            public double Pos { get; }
            public bool IsCanvasBorder { get; }
            public bool IsCanvasCenter { get; }
            public string Label { get; }

            public SnapTarget(double pos, bool isCanvasBorder, bool isCanvasCenter, string label)
            {
                Pos = pos;
                IsCanvasBorder = isCanvasBorder;
                IsCanvasCenter = isCanvasCenter;
                Label = label;
            }
        }

        /// <summary>
        /// Two snap distances: borderThreshold for canvas-border targets and regularThreshold for
        /// every other target, centers included.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SnapThresholds
        {
            public double borderThreshold;
            public double regularThreshold;
        }

        /// <summary>
        /// Returns true when at least one target lies within its threshold; best, bestDiff and
        /// bestScore then describe the lowest-scoring target, and bestDiff is signed so that coord
        /// + bestDiff lands exactly on best.Pos; the thresholds are only read.
        /// </summary>
        private static bool TryFindSnap(
            double coord,
            List<SnapTarget> targets,
            out SnapTarget best,
            out double bestDiff,
            out double bestScore,
            ref double borderThreshold,
            ref double regularThreshold)
        {
            // With nothing in range these defaults come back unchanged alongside false, so callers
            // must check the return value before using best or bestDiff.
            best = default;
            bestDiff = double.MaxValue;
            bestScore = double.MaxValue;
            bool found = false;

            foreach (var t in targets)
            {
                // Signed offset from the dragged coordinate to the target; its absolute value
                // decides whether the target is in range and how it scores.
                double diff = t.Pos - coord;
                // Example: with borderThreshold 8 and regularThreshold 5, a canvas edge 7 units
                // away is in range while another frame 7 units away is not.
                double threshold = t.IsCanvasBorder ? borderThreshold : regularThreshold;
                double dist = Math.Abs(diff);

                if (dist <= threshold)
                {
                    // Quyền ưu tiên cực cao cho các viền khổ sách/hai mép (CanvasBorder) giống Illustrator/Canva (co hệ số 0.65 - cộng điểm mạnh, giúp dính mép ngay lập tức)
                    // Ưu tiên trung bình cho các tâm khung hình chuẩn (CanvasCenter)
                    // Ưu tiên bình thường cho các khung chụp ảnh khác
                    double score = t.IsCanvasBorder ? (dist * 0.65) : (t.IsCanvasCenter ? (dist * 0.82) : dist);
                    // Example: a canvas border 6 away scores 3.9 and beats a plain frame 4 away
                    // scoring 4, while a canvas center 5 away scores 4.1 and loses to that frame;
                    // the strict less-than keeps the earlier target in the list when scores tie.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestDiff = diff;
                        best = t;
                        found = true;
                    }
                }
            }
            return found;
        }
    }

    /// <summary>
    /// Holds the editor state of a design that has not been saved yet, so the same paper,
    /// orientation, DPI, background and items can be shown again later.
    /// </summary>
    public class DraftDesignSnapshot
    {
        public bool Print2PerPage { get; set; }
        public string? OriginalFramePath { get; set; }
        public string Name { get; set; } = "";
        public string BaseLayoutName { get; set; } = "";
        /// <summary>
        /// Starts from the second entry of PaperSizeDefinition.AllSizes, so that list needs at
        /// least two entries whenever a snapshot is created.
        /// </summary>
        public PaperSizeDefinition PaperSize { get; set; } = PaperSizeDefinition.AllSizes[1];
        public string Orientation { get; set; } = "Vertical";
        public int ResolutionDpi { get; set; } = 600;
        public Color BackgroundColor { get; set; } = Colors.White;
        public int FramePrinterIndex { get; set; } = 1;
        public List<TemplateItemModel> Items { get; set; } = new List<TemplateItemModel>();
    }

    /// <summary>
    /// One background layer in the copy buffer, with position and size stored relative to the
    /// canvas so it can be pasted onto a frame of a different size; by default it covers the whole
    /// canvas, fully opaque and locked.
    /// </summary>
    public class CopiedBackgroundLayer
    {
        public double RelX { get; set; }
        public double RelY { get; set; }
        public double Rotation { get; set; }
        public bool KeepAspectRatio { get; set; }
        public string Name { get; set; } = "Khung viền Overlay";
        public string ImagePath { get; set; } = "";
        public double RelW { get; set; } = 1d;
        public double RelH { get; set; } = 1d;
        public bool IsFullCanvas { get; set; } = true;
        public double Opacity { get; set; } = 1d;
        public bool IsLocked { get; set; } = true;
    }

    /// <summary>
    /// Copy buffer for a frame's background: its color, its layer list and the frame it came from.
    /// </summary>
    public class CopiedBackgroundClipboard
    {
        public string? OriginalFramePath { get; set; }
        public string SourceFrameName { get; set; } = "";
        public Color BackgroundColor { get; set; } = Colors.White;
        public List<CopiedBackgroundLayer> Layers { get; set; } = new List<CopiedBackgroundLayer>();
    }

    /// <summary>
    /// Lớp mô tả bố cục thiết kế
    /// </summary>
    public class EventLayoutItem : INotifyPropertyChanged
    {
        public string Id { get; set; } = "";

        private string _name = "";
        public string Name
        {
            get => _name;
            // The setter raises PropertyChanged only when the value differs, so writing the same
            // name again does not refresh bindings.
            set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } }
        }

        private string _outputKind = "";
        public string OutputKind
        {
            get => _outputKind;
            set { if (_outputKind != value) { _outputKind = value; OnPropertyChanged(nameof(OutputKind)); } }
        }

        private string _dimensionInfo = "";
        public string DimensionInfo
        {
            get => _dimensionInfo;
            set { if (_dimensionInfo != value) { _dimensionInfo = value; OnPropertyChanged(nameof(DimensionInfo)); } }
        }

        private ImageSource? _thumbnail;
        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            // Also notifies RulerVisibility, because that value is computed from Thumbnail and has
            // no setter of its own to announce changes.
            set { if (!Equals(_thumbnail, value)) { _thumbnail = value; OnPropertyChanged(nameof(Thumbnail)); OnPropertyChanged(nameof(RulerVisibility)); } }
        }

        /// <summary>
        /// Collapsed once a thumbnail exists and visible while it is null, so the ruler shows in
        /// place of a missing preview.
        /// </summary>
        public Visibility RulerVisibility => Thumbnail != null ? Visibility.Collapsed : Visibility.Visible;

        public TemplateDefinition? Template { get; set; }
        /// <summary>
        /// These two are plain auto-properties with no change notification, so bindings do not
        /// refresh when they are set after the row is displayed.
        /// </summary>
        public bool IsUnsavedDraft { get; set; } = false;
        public DraftDesignSnapshot? DraftSnapshot { get; set; } = null;

        private bool _isUsedInEvent = false;
        public bool IsUsedInEvent
        {
            get => _isUsedInEvent;
            set { if (_isUsedInEvent != value) { _isUsedInEvent = value; OnPropertyChanged(nameof(IsUsedInEvent)); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
