/*
 * Selection handles of the layout editor. A move thumb covers the selected visual and eight
 * resize thumbs sit on its corners and edges. Dragging one changes the item's X, Y, Width and
 * Height in design units and places the visual at those values times the canvas scale. The
 * pointer is measured against the canvas from where the drag began, turned back by the item's
 * rotation for resizing, divided by the scale and slowed by the precision factor, so snapping and
 * minimum sizes never make the handles drift from the pointer. Undo, smart snapping, the live
 * readout, the wrapped height of a text box and the refresh of the property panel belong to the
 * editor, which hands them in as delegates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LandaLor.Models;

namespace LandaLor.Views
{
    public class LumaResizingAdorner : Adorner
    {
        public delegate void MoveSnapHandler(TemplateItemModel item, ref double x, ref double y);
        public delegate void ResizeSnapHandler(TemplateItemModel item, int dirX, int dirY, bool lockRatio, double aspectRatio,
            ref double x, ref double y, ref double w, ref double h);

        private const double HandleSize = 12;
        private static readonly Pen OutlinePen = new Pen(new SolidColorBrush(Color.FromRgb(255, 215, 0)), 1.5);

        private readonly FrameworkElement _visual;
        private readonly TemplateItemModel _item;
        private readonly VisualCollection _children;
        private readonly Thumb _moveThumb;
        private readonly List<(Thumb Thumb, int DirX, int DirY)> _resizeThumbs = new();

        // State of the drag in progress, taken when it starts.
        private Point _dragStartPointer;
        private double _startX, _startY, _startW, _startH, _startFontSize;
        private bool _undoSaved;

        public double CanvasScale { get; set; } = 1.0;
        public Func<double>? ScaleProvider { get; set; }
        public Func<double>? PrecisionScaleProvider { get; set; }
        public Func<bool>? ForceLockAspectProvider { get; set; }
        public Func<bool>? SnapEnabledProvider { get; set; }
        public Action<string?>? LiveHudCallback { get; set; }
        public Action<string>? SaveUndoCallback { get; set; }
        public Action<double, double>? MoveStartedCallback { get; set; }
        public MoveSnapHandler? MoveSnapCallback { get; set; }
        public ResizeSnapHandler? ResizeSnapCallback { get; set; }
        public Func<TemplateItemModel, double, double>? TextWrappedHeightProvider { get; set; }
        public Action? UpdatedCallback { get; set; }
        public Action? DragCompletedCallback { get; set; }

        public LumaResizingAdorner(FrameworkElement adorned, TemplateItemModel item) : base(adorned)
        {
            _visual = adorned;
            _item = item;
            _children = new VisualCollection(this);

            // The move thumb is invisible but still takes the pointer over the whole visual.
            _moveThumb = new Thumb { Cursor = Cursors.SizeAll, Opacity = 0 };
            Hook(_moveThumb, 0, 0);

            foreach (var (dirX, dirY, cursor) in new[]
            {
                (-1, -1, Cursors.SizeNWSE), (1, 1, Cursors.SizeNWSE), (1, -1, Cursors.SizeNESW), (-1, 1, Cursors.SizeNESW),
                (-1, 0, Cursors.SizeWE), (1, 0, Cursors.SizeWE), (0, -1, Cursors.SizeNS), (0, 1, Cursors.SizeNS)
            })
            {
                var thumb = new Thumb { Width = HandleSize, Height = HandleSize, Cursor = cursor };
                _resizeThumbs.Add((thumb, dirX, dirY));
                Hook(thumb, dirX, dirY);
            }
        }

        private void Hook(Thumb thumb, int dirX, int dirY)
        {
            _children.Add(thumb);
            thumb.DragStarted += (_, _) => BeginDrag(dirX == 0 && dirY == 0);
            thumb.DragDelta += (_, _) =>
            {
                // A locked item keeps its place and size, as it does everywhere in the editor.
                if (_item.IsLocked) return;
                if (dirX == 0 && dirY == 0) MoveTo(PointerTravel());
                else ResizeTo(PointerTravel(), dirX, dirY);
            };
            thumb.DragCompleted += (_, _) =>
            {
                LiveHudCallback?.Invoke(null);
                DragCompletedCallback?.Invoke();
            };
        }

        private IInputElement Surface => _visual.Parent as IInputElement ?? _visual;
        private double Scale => Math.Max(0.01, ScaleProvider?.Invoke() ?? CanvasScale);

        private void BeginDrag(bool isMove)
        {
            _dragStartPointer = Mouse.GetPosition(Surface);
            _startX = _item.X;
            _startY = _item.Y;
            _startW = _item.Width;
            _startH = _item.Height;
            _startFontSize = _item.FontSize;
            _undoSaved = false;
            if (isMove) MoveStartedCallback?.Invoke(_item.X, _item.Y);
        }

        /// <summary>
        /// The pointer's travel since the drag began, in design units.
        /// </summary>
        private Vector PointerTravel()
        {
            var travel = Mouse.GetPosition(Surface) - _dragStartPointer;
            return travel * (PrecisionScaleProvider?.Invoke() ?? 1.0) / Scale;
        }

        /// <summary>
        /// The undo snapshot is taken at the first real change, so a click on a handle adds none.
        /// </summary>
        private void SaveUndoOnce(string action)
        {
            if (_undoSaved) return;
            _undoSaved = true;
            SaveUndoCallback?.Invoke(action);
        }

        private bool SnapEnabled => SnapEnabledProvider?.Invoke() ?? true;

        private void MoveTo(Vector travel)
        {
            if (Math.Abs(travel.X) < 0.5 && Math.Abs(travel.Y) < 0.5 && !_undoSaved) return;
            SaveUndoOnce("Di chuyển phần tử");
            double x = Math.Round(_startX + travel.X);
            double y = Math.Round(_startY + travel.Y);
            if (SnapEnabled) MoveSnapCallback?.Invoke(_item, ref x, ref y);
            _item.X = x;
            _item.Y = y;
            Place();
            LiveHudCallback?.Invoke($"X {_item.X:0} · Y {_item.Y:0}");
        }

        /// <summary>
        /// dirX and dirY say which edges follow the pointer: -1 the left or top, 1 the right or
        /// bottom, 0 neither. The opposite edge stays put; with the ratio locked, an edge handle
        /// keeps the other axis centred. A text box dragged at a corner scales its font with the
        /// box; dragged at a side it rewraps, and its height follows the wrapped text.
        /// </summary>
        private void ResizeTo(Vector travel, int dirX, int dirY)
        {
            if (Math.Abs(travel.X) < 0.5 && Math.Abs(travel.Y) < 0.5 && !_undoSaved) return;
            SaveUndoOnce("Đổi kích thước phần tử");

            // The travel is turned back by the item's rotation, so the handles follow the
            // item's own axes.
            double angle = -_item.Rotation * Math.PI / 180.0;
            double dx = travel.X * Math.Cos(angle) - travel.Y * Math.Sin(angle);
            double dy = travel.X * Math.Sin(angle) + travel.Y * Math.Cos(angle);

            bool isText = _item.Type == TemplateElementType.Text;
            bool isCorner = dirX != 0 && dirY != 0;
            bool lockRatio = _item.KeepAspectRatio || _item.Type == TemplateElementType.QrCode
                || (ForceLockAspectProvider?.Invoke() ?? false) || (isText && isCorner);
            double ratio = _startH / Math.Max(1.0, _startW);
            double minSize = _item.Type == TemplateElementType.QrCode ? 40 : 20;

            double w = Math.Max(minSize, _startW + dirX * dx);
            double h = Math.Max(minSize, _startH + dirY * dy);
            if (lockRatio)
            {
                // A corner follows whichever side changed more; an edge drives the other side.
                bool widthLeads = isCorner ? Math.Abs(w / _startW - 1) >= Math.Abs(h / _startH - 1) : dirX != 0;
                if (widthLeads) h = Math.Max(minSize, w * ratio);
                else w = Math.Max(minSize, h / ratio);
            }
            if (isText && !isCorner && TextWrappedHeightProvider != null)
            {
                double wrapped = TextWrappedHeightProvider(_item, w);
                h = dirY == 0 ? wrapped : Math.Max(h, wrapped);
            }

            double x = dirX < 0 ? _startX + _startW - w : dirX == 0 && lockRatio ? _startX + (_startW - w) / 2.0 : _startX;
            double y = dirY < 0 ? _startY + _startH - h : dirY == 0 && lockRatio ? _startY + (_startH - h) / 2.0 : _startY;

            if (SnapEnabled) ResizeSnapCallback?.Invoke(_item, dirX, dirY, lockRatio, ratio, ref x, ref y, ref w, ref h);

            if (isText && isCorner) _item.FontSize = _startFontSize * w / Math.Max(1.0, _startW);
            _item.X = x;
            _item.Y = y;
            _item.Width = w;
            _item.Height = h;
            Place();
            LiveHudCallback?.Invoke($"{_item.Width:0} × {_item.Height:0} px");
        }

        /// <summary>
        /// Places the visual at the item's values times the scale, with the same 12 px floor the
        /// editor uses, then lets the editor refresh its panel.
        /// </summary>
        private void Place()
        {
            double scale = Scale;
            _visual.Width = Math.Max(12, _item.Width * scale);
            _visual.Height = Math.Max(12, _item.Height * scale);
            Canvas.SetLeft(_visual, _item.X * scale);
            Canvas.SetTop(_visual, _item.Y * scale);
            InvalidateArrange();
            UpdatedCallback?.Invoke();
        }

        protected override int VisualChildrenCount => _children.Count;
        protected override Visual GetVisualChild(int index) => _children[index];

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = AdornedElement.RenderSize;
            _moveThumb.Arrange(new Rect(size));
            foreach (var (thumb, dirX, dirY) in _resizeThumbs)
            {
                double cx = dirX < 0 ? 0 : dirX > 0 ? size.Width : size.Width / 2.0;
                double cy = dirY < 0 ? 0 : dirY > 0 ? size.Height : size.Height / 2.0;
                thumb.Arrange(new Rect(cx - HandleSize / 2.0, cy - HandleSize / 2.0, HandleSize, HandleSize));
            }
            return finalSize;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(null, OutlinePen, new Rect(AdornedElement.RenderSize));
        }
    }
}
