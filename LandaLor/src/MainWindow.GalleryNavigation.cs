/*
 * Handles the gallery's input and actions: card clicks and taps, swipe detection on the preview,
 * and moving through either the recent session prints or the current print's original shots. It
 * also opens and closes the full-screen lightbox, stages prints for the shared print-quantity
 * modal, prints a zoomed original directly, and opens a session QR code. Mouse and touch handlers
 * store a start point in fields and, on release, compare horizontal travel against thresholds to
 * choose between a swipe (next/previous) and a tap (open lightbox). The _isGalleryViewingRawShots
 * flag picks which list and selection every navigation, print and QR action uses.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml.Linq;
using LandaLor.Models;
using LandaLor.Services;
using Microsoft.Win32;
using Point = System.Windows.Point;

namespace LandaLor
{
	public partial class MainWindow : Window
	{
		private bool _isPhotoLightboxOpen;
		/// <summary>
		/// Press positions on the gallery preview, relative to the pressed element, kept until the
		/// release decides between a swipe and a tap.
		/// </summary>
		private Point? _previewTouchStart;
		private Point? _previewMouseDown;
		private DateTime _previewTouchStartTime;
		private bool _isPreviewSwiping;

		/// <summary>
		/// The release counts as a tap only if the pointer moved no more than 10 units on either
		/// axis from the stored press position. A larger move is treated as a drag: the stored
		/// position is cleared and nothing is selected. If no press was recorded, the tap still
		/// goes through.
		/// </summary>
		public void GalleryRawShotCard_Click(object sender, MouseButtonEventArgs e)
		{
			if (_galleryCardMouseDownPos.HasValue)
			{
				Point position = e.GetPosition(this);
				if (Math.Abs(position.X - _galleryCardMouseDownPos.Value.X) > 10.0 || Math.Abs(position.Y - _galleryCardMouseDownPos.Value.Y) > 10.0)
				{
					_galleryCardMouseDownPos = null;
					return;
				}
				_galleryCardMouseDownPos = null;
			}
			if (!(sender is FrameworkElement frameworkElement))
			{
				return;
			}
			if (frameworkElement.DataContext is GalleryPhotoItem galleryPhotoItem)
			{
				SelectedGalleryRawShot = galleryPhotoItem;
				OpenPhotoLightbox();
			}
		}

		/// <summary>
		/// Unlike the mouse path, a touch release with no recorded touch-down is ignored. No
		/// movement threshold is checked here; the stored position is cleared so one touch-down
		/// opens at most once.
		/// </summary>
		public void GalleryRawShotCard_TouchUp(object sender, TouchEventArgs e)
		{
			if (!_galleryCardTouchDownPos.HasValue)
			{
				return;
			}
			_galleryCardTouchDownPos = null;
			if (!(sender is FrameworkElement frameworkElement))
			{
				return;
			}
			if (frameworkElement.DataContext is GalleryPhotoItem galleryPhotoItem)
			{
				SelectedGalleryRawShot = galleryPhotoItem;
				OpenPhotoLightbox();
			}
		}

		/// <summary>
		/// Wraps from the last item to the first. A null selection gives index -1, so the next item
		/// is index 0. Lists of 0 or 1 items are left alone, which also avoids a modulo by zero.
		/// </summary>
		public void SelectNextGalleryItem()
		{
			if (_isGalleryViewingRawShots)
			{
				if (CurrentFrameRawShots.Count <= 1)
				{
					return;
				}
				int num = ((SelectedGalleryRawShot != null) ? CurrentFrameRawShots.IndexOf(SelectedGalleryRawShot) : (-1));
				// Example: with 5 items and index 4 selected, (4 + 1) % 5 = 0.
				int index = (num + 1) % CurrentFrameRawShots.Count;
				SelectedGalleryRawShot = CurrentFrameRawShots[index];
			}
			else
			{
				if (RecentSessionFrames.Count <= 1)
				{
					return;
				}
				int num2 = ((SelectedGalleryFrame != null) ? RecentSessionFrames.IndexOf(SelectedGalleryFrame) : (-1));
				int index2 = (num2 + 1) % RecentSessionFrames.Count;
				SelectedGalleryFrame = RecentSessionFrames[index2];
			}
		}

		/// <summary>
		/// A null selection starts from index 0, so it moves to the last item.
		/// </summary>
		public void SelectPreviousGalleryItem()
		{
			if (_isGalleryViewingRawShots)
			{
				if (CurrentFrameRawShots.Count <= 1)
				{
					return;
				}
				int num = ((SelectedGalleryRawShot != null) ? CurrentFrameRawShots.IndexOf(SelectedGalleryRawShot) : 0);
				// Adding Count before the modulo keeps the index non-negative. Example: with 5
				// items at index 0, (0 - 1 + 5) % 5 = 4.
				int index = (num - 1 + CurrentFrameRawShots.Count) % CurrentFrameRawShots.Count;
				SelectedGalleryRawShot = CurrentFrameRawShots[index];
			}
			else
			{
				if (RecentSessionFrames.Count <= 1)
				{
					return;
				}
				int num2 = ((SelectedGalleryFrame != null) ? RecentSessionFrames.IndexOf(SelectedGalleryFrame) : 0);
				int index2 = (num2 - 1 + RecentSessionFrames.Count) % RecentSessionFrames.Count;
				SelectedGalleryFrame = RecentSessionFrames[index2];
			}
		}

		public void SelectNextGalleryItem_Click(object sender, RoutedEventArgs e)
		{
			SelectNextGalleryItem();
		}

		public void SelectPreviousGalleryItem_Click(object sender, RoutedEventArgs e)
		{
			SelectPreviousGalleryItem();
		}

		/// <summary>
		/// Records the start point relative to the touched element and resets the swipe flag.
		/// Capturing the touch device keeps move and up events coming to this element even after
		/// the finger leaves it. A failed capture is swallowed, so the start point is still kept.
		/// </summary>
		public void GalleryPreview_TouchDown(object sender, TouchEventArgs e)
		{
			if (sender is UIElement uIElement)
			{
				TouchPoint touchPoint = e.GetTouchPoint(uIElement);
				_previewTouchStart = touchPoint.Position;
				_previewTouchStartTime = DateTime.UtcNow;
				_isPreviewSwiping = false;
				try
				{
					e.TouchDevice.Capture(uIElement);
				}
				catch
				{
				}
			}
		}

		public void GalleryPreview_TouchMove(object sender, TouchEventArgs e)
		{
			if (!_previewTouchStart.HasValue || !(sender is UIElement relativeTo))
			{
				return;
			}
			TouchPoint touchPoint = e.GetTouchPoint(relativeTo);
			double num = touchPoint.Position.X - _previewTouchStart.Value.X;
			double num2 = touchPoint.Position.Y - _previewTouchStart.Value.Y;
			// A move becomes a swipe only once horizontal travel exceeds 18 units and outweighs
			// vertical travel, so jitter and mostly vertical drags stay taps. The flag stays set
			// until the next touch-down. Marking the event handled keeps routed handlers further
			// up from acting on it.
			if (Math.Abs(num) <= 18.0 || !(Math.Abs(num) > Math.Abs(num2)))
			{
				return;
			}
			_isPreviewSwiping = true;
			e.Handled = true;
		}

		public void GalleryPreview_TouchUp(object sender, TouchEventArgs e)
		{
			if (!_previewTouchStart.HasValue || !(sender is UIElement relativeTo))
			{
				return;
			}
			TouchPoint touchPoint = e.GetTouchPoint(relativeTo);
			double num = touchPoint.Position.X - _previewTouchStart.Value.X;
			_previewTouchStart = null;
			try
			{
				relativeTo.ReleaseTouchCapture(e.TouchDevice);
			}
			catch
			{
			}
			// A release is a swipe if one was flagged during the move or if total horizontal
			// travel exceeds 30 units. Direction then needs more than 25 units: leftward
			// (negative) goes next, rightward goes previous. Example: start X 200 and end X 150
			// give -50, so the next item is chosen. A flagged swipe ending within ±25 units
			// changes nothing but is still marked handled.
			if (_isPreviewSwiping || Math.Abs(num) > 30.0)
			{
				if (num < -25.0)
				{
					SelectNextGalleryItem();
				}
				else if (num > 25.0)
				{
					SelectPreviousGalleryItem();
				}
				e.Handled = true;
			}
			else
			{
				// A tap opens the lightbox unless the sender is named LightboxZoomBorder or is not
				// a FrameworkElement.
				if (!(sender is FrameworkElement frameworkElement) || !(frameworkElement.Name != "LightboxZoomBorder"))
				{
					return;
				}
				OpenPhotoLightbox();
			}
		}

		/// <summary>
		/// Ignores mouse events promoted from stylus or touch input (StylusDevice non-null), so a
		/// touch is handled once by the touch handlers and not again as a mouse gesture.
		/// </summary>
		public void GalleryPreview_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.StylusDevice != null || !(sender is UIElement uIElement))
			{
				return;
			}
			_previewMouseDown = e.GetPosition(uIElement);
			_previewTouchStartTime = DateTime.UtcNow;
			_isPreviewSwiping = false;
		}

		public void GalleryPreview_MouseMove(object sender, MouseEventArgs e)
		{
			// Uses the same 18-unit, horizontally dominant rule as the touch path, but only while
			// the left button is held.
			if (e.StylusDevice != null || !_previewMouseDown.HasValue || !(sender is UIElement relativeTo) || e.LeftButton != MouseButtonState.Pressed)
			{
				return;
			}
			Point position = e.GetPosition(relativeTo);
			double num = position.X - _previewMouseDown.Value.X;
			double num2 = position.Y - _previewMouseDown.Value.Y;
			if (Math.Abs(num) > 18.0 && Math.Abs(num) > Math.Abs(num2))
			{
				_isPreviewSwiping = true;
			}
		}

		/// <summary>
		/// Mirrors the touch release with the same 30- and 25-unit thresholds. The press point is
		/// cleared first, so a stray second release does nothing.
		/// </summary>
		public void GalleryPreview_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (e.StylusDevice != null || !_previewMouseDown.HasValue || !(sender is UIElement relativeTo))
			{
				return;
			}
			Point position = e.GetPosition(relativeTo);
			double num = position.X - _previewMouseDown.Value.X;
			_previewMouseDown = null;
			if (_isPreviewSwiping || Math.Abs(num) > 30.0)
			{
				if (num < -25.0)
				{
					SelectNextGalleryItem();
				}
				else if (num > 25.0)
				{
					SelectPreviousGalleryItem();
				}
				e.Handled = true;
			}
			else
			{
				if (!(sender is FrameworkElement frameworkElement) || !(frameworkElement.Name != "LightboxZoomBorder"))
				{
					return;
				}
				OpenPhotoLightbox();
			}
		}

		/// <summary>
		/// Opens only when the list in view has a selection. The visibility property is raised by
		/// hand because it is computed from _isPhotoLightboxOpen.
		/// </summary>
		private void OpenPhotoLightbox()
		{
			if (_isGalleryViewingRawShots)
			{
				if (SelectedGalleryRawShot != null)
				{
					_isPhotoLightboxOpen = true;
					OnPropertyChanged("PhotoLightboxVisibility");
				}
			}
			else if (SelectedGalleryFrame != null)
			{
				_isPhotoLightboxOpen = true;
				OnPropertyChanged("PhotoLightboxVisibility");
			}
		}

		/// <summary>
		/// Going back to the prints also resets the display rotation to 0, so a rotation set on a
		/// raw shot does not carry over.
		/// </summary>
		public void BackToGalleryFrames_Click(object sender, RoutedEventArgs e)
		{
			IsGalleryViewingRawShots = false;
			GalleryPhotoDisplayAngle = 0;
		}

		/// <summary>
		/// Does not print directly. It stages the shot's print path, the raw-photo flag and the
		/// current display rotation in fields for the shared print-quantity modal, resets the
		/// quantity to 1, refreshes the modal preview and state, then shows the modal. The printer
		/// refresh is started without being awaited.
		/// </summary>
		public void PrintSelectedGalleryRawShot_Click(object sender, RoutedEventArgs e)
		{
			// A missing selection, a blank path or a file that no longer exists all show the same
			// message and leave the modal closed.
			if (SelectedGalleryRawShot == null || string.IsNullOrWhiteSpace(SelectedGalleryRawShot.EffectivePrintPath) || !File.Exists(SelectedGalleryRawShot.EffectivePrintPath))
			{
				MessageBox.Show("Vui lòng chọn một ảnh gốc để in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			_pendingGalleryPrintFilePath = SelectedGalleryRawShot.EffectivePrintPath;
			_isPendingPrintRawPhoto = true;
			_pendingGalleryPrintManualRotation = GalleryPhotoDisplayAngle;
			PrintQuantity = 1;
			OnPropertyChanged("PrintModalPreviewImage");
			UpdatePrintModalState();
			PrintQuantityModalVisibility = Visibility.Visible;
			RefreshPrintModalTargetPrinterAsync();
		}

		/// <summary>
		/// Same staging as for raw shots, but it uses the print's FramePath and clears the
		/// raw-photo flag.
		/// </summary>
		public void PrintGalleryFrame_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedGalleryFrame == null || string.IsNullOrWhiteSpace(SelectedGalleryFrame.FramePath) || !File.Exists(SelectedGalleryFrame.FramePath))
			{
				MessageBox.Show("Vui lòng chọn một khung ảnh để in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			_pendingGalleryPrintFilePath = SelectedGalleryFrame.FramePath;
			_isPendingPrintRawPhoto = false;
			_pendingGalleryPrintManualRotation = GalleryPhotoDisplayAngle;
			PrintQuantity = 1;
			OnPropertyChanged("PrintModalPreviewImage");
			UpdatePrintModalState();
			PrintQuantityModalVisibility = Visibility.Visible;
			RefreshPrintModalTargetPrinterAsync();
		}

		/// <summary>
		/// This handler, LightboxPrint_Click and PrintGalleryPhoto_Click route to the same two
		/// staging handlers according to which list is in view.
		/// </summary>
		private void PrintSelectedGalleryOriginal_Click(object sender, RoutedEventArgs e)
		{
			if (_isGalleryViewingRawShots)
			{
				PrintSelectedGalleryRawShot_Click(sender, e);
			}
			else
			{
				PrintGalleryFrame_Click(sender, e);
			}
		}

		private void LightboxPrint_Click(object sender, RoutedEventArgs e)
		{
			if (_isGalleryViewingRawShots)
			{
				PrintSelectedGalleryRawShot_Click(sender, e);
			}
			else
			{
				PrintGalleryFrame_Click(sender, e);
			}
		}

		/// <summary>
		/// Closes the lightbox first, then passes the same arguments to EnterGalleryRawShots_Click.
		/// </summary>
		private void LightboxEnterRawShots_Click(object sender, RoutedEventArgs e)
		{
			_isPhotoLightboxOpen = false;
			OnPropertyChanged("PhotoLightboxVisibility");
			EnterGalleryRawShots_Click(sender, e);
		}

		/// <summary>
		/// Takes the file and session id from whichever list is in view. With no usable file, a
		/// message is shown and no session is touched.
		/// </summary>
		private void OpenGalleryQr_Click(object sender, RoutedEventArgs e)
		{
			string text = null;
			string text2 = "";
			if (_isGalleryViewingRawShots)
			{
				if (SelectedGalleryRawShot != null && !string.IsNullOrWhiteSpace(SelectedGalleryRawShot.FilePath))
				{
					text = SelectedGalleryRawShot.FilePath;
					text2 = SelectedGalleryRawShot.SessionId;
				}
			}
			else if (SelectedGalleryFrame != null && !string.IsNullOrWhiteSpace(SelectedGalleryFrame.FramePath))
			{
				text = SelectedGalleryFrame.FramePath;
				text2 = SelectedGalleryFrame.SessionId;
			}
			if (string.IsNullOrWhiteSpace(text) || !File.Exists(text))
			{
				MessageBox.Show("Vui lòng chọn một ảnh trong danh sách để xem mã QR.", "SNAPSTATION", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			try
			{
				// When the item has no session id, one is taken from the path. A file named
				// print_abc gives abc; any other file gives the name of its containing folder, so
				// photos/abc/shot1.jpg gives abc.
				if (string.IsNullOrWhiteSpace(text2))
				{
					string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(text);
					text2 = ((!fileNameWithoutExtension.StartsWith("print_", StringComparison.OrdinalIgnoreCase)) ? (Path.GetFileName(Path.GetDirectoryName(text)) ?? "") : fileNameWithoutExtension.Substring("print_".Length));
				}
				SessionRecord session = _sessionStore.GetSession(text2);
				// With no stored record for that id, a new one is built from the selected event,
				// using fallback values when no event is selected, with the chosen file as its
				// composite. An id that is still blank becomes the current local timestamp.
				// Originals matching orig_<id>_* anywhere under the originals directory are
				// attached in name order, and the record is saved before the QR modal opens.
				if (session == null)
				{
					session = new SessionRecord
					{
						SessionId = (string.IsNullOrWhiteSpace(text2) ? DateTime.Now.ToString("yyyyMMdd_HHmmss") : text2),
						EventId = SelectedEvent?.Id ?? "default_event",
						EventName = SelectedEvent?.Name ?? "Sự kiện",
						EventKind = (SelectedEvent?.EventKind ?? "Sự kiện cưới"),
						CompositePath = text
					};
					if (Directory.Exists(_sessionStore.OriginalsDirectory))
					{
						session.PhotoPaths = Directory.EnumerateFiles(_sessionStore.OriginalsDirectory, "orig_" + session.SessionId + "_*.*", SearchOption.AllDirectories).OrderBy((string f) => f).ToList();
					}
					_sessionStore.Save(session);
				}
				ShowQrModalForSession(session);
			}
			catch (Exception ex)
			{
				ShowError(ex);
			}
		}

		private void CloseGalleryModal_Click(object sender, RoutedEventArgs e)
		{
			_isPhotoLightboxOpen = false;
			OnPropertyChanged("PhotoLightboxVisibility");
			_isGalleryModalOpen = false;
			OnPropertyChanged("GalleryModalVisibility");
			IsGalleryViewingRawShots = false;
		}

		public Visibility PhotoLightboxVisibility
		{
			get
			{
				if (!_isPhotoLightboxOpen)
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}

		private void GalleryPhotoPreview_Click(object sender, MouseButtonEventArgs e)
		{
			if (_isGalleryViewingRawShots)
			{
				if (SelectedGalleryRawShot != null)
				{
					_isPhotoLightboxOpen = true;
					OnPropertyChanged("PhotoLightboxVisibility");
				}
			}
			else if (SelectedGalleryFrame != null)
			{
				_isPhotoLightboxOpen = true;
				OnPropertyChanged("PhotoLightboxVisibility");
			}
		}

		private void ClosePhotoLightbox_Click(object sender, RoutedEventArgs e)
		{
			if (_isPhotoLightboxOpen)
			{
				_isPhotoLightboxOpen = false;
				OnPropertyChanged("PhotoLightboxVisibility");
			}
		}

		/// <summary>
		/// Cycles 0, 90, 180, 270 and back to 0. This angle is the rotation the print staging
		/// passes on.
		/// </summary>
		private void RotateGalleryPhoto_Click(object sender, RoutedEventArgs e)
		{
			GalleryPhotoDisplayAngle = (GalleryPhotoDisplayAngle + 90) % 360;
		}

		private void DecreaseGalleryPrintQuantity_Click(object sender, RoutedEventArgs e)
		{
			// Clamped so the quantity never drops below 1.
			GalleryPhotoPrintQuantity = Math.Max(1, GalleryPhotoPrintQuantity - 1);
		}

		private void IncreaseGalleryPrintQuantity_Click(object sender, RoutedEventArgs e)
		{
			// Clamped so the quantity never goes above 99.
			GalleryPhotoPrintQuantity = Math.Min(99, GalleryPhotoPrintQuantity + 1);
		}

		private void ToggleGalleryOriginalComposite_Click(object sender, RoutedEventArgs e)
		{
			if (_isGalleryViewingRawShots)
			{
				BackToGalleryFrames_Click(sender, e);
			}
			else
			{
				EnterGalleryRawShots_Click(sender, e);
			}
		}

		private void OpenSessionRawPhotos_Click(object sender, RoutedEventArgs e)
		{
			OpenRecentAlbum_Click(sender, e);
		}

		private void RawPhotoCard_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Here the card's Tag, not its DataContext, carries the item.
			if (sender is FrameworkElement frameworkElement && frameworkElement.Tag is RawSessionPhotoItem item)
			{
				SelectAndZoomRawPhoto(item);
			}
		}

		/// <summary>
		/// Restores the item's own stored rotation and resets the quantity to 1. The full image is
		/// loaded through LoadExifOrientedBitmap; if that throws, the thumbnail is shown instead so
		/// the zoomed view still opens.
		/// </summary>
		private void SelectAndZoomRawPhoto(RawSessionPhotoItem item)
		{
			SelectedSessionRawPhoto = item;
			RawPhotoPrintQuantity = 1;
			RawPhotoDisplayAngle = item.UserRotationAngle;
			try
			{
				SelectedRawPhotoFullImage = LoadExifOrientedBitmap(item.EffectivePath, 2400);
			}
			catch
			{
				SelectedRawPhotoFullImage = item.Thumbnail;
			}
			IsRawPhotoZoomed = true;
		}

		private void RotateSelectedRawPhoto_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedSessionRawPhoto != null)
			{
				// The angle is stored on the item itself, so it survives a return to the grid and
				// is the rotation used when this photo is printed.
				SelectedSessionRawPhoto.UserRotationAngle = (SelectedSessionRawPhoto.UserRotationAngle + 90) % 360;
				RawPhotoDisplayAngle = SelectedSessionRawPhoto.UserRotationAngle;
			}
		}

		private void BackToRawPhotosGrid_Click(object sender, RoutedEventArgs e)
		{
			IsRawPhotoZoomed = false;
			SelectedSessionRawPhoto = null;
		}

		private void CloseSessionRawPhotos_Click(object sender, RoutedEventArgs e)
		{
			IsSessionRawPhotosModalOpen = false;
			IsRawPhotoZoomed = false;
			SelectedSessionRawPhoto = null;
		}

		private void DecreaseRawPrintQty_Click(object sender, RoutedEventArgs e)
		{
			if (RawPhotoPrintQuantity > 1)
			{
				RawPhotoPrintQuantity--;
			}
		}

		private void IncreaseRawPrintQty_Click(object sender, RoutedEventArgs e)
		{
			if (RawPhotoPrintQuantity < 99)
			{
				RawPhotoPrintQuantity++;
			}
		}

		/// <summary>
		/// Prints the zoomed original directly instead of through the modal. _isPrintingGuard is
		/// switched from 0 to 1 atomically; if it was already 1, a print is running and the click
		/// is ignored. The license and selection checks return before the guard is taken, so only a
		/// click that takes the guard reaches the finally that releases it.
		/// </summary>
		private async void PrintSelectedRawPhoto_Click(object sender, RoutedEventArgs e)
		{
			if (!CheckLicense() || SelectedSessionRawPhoto == null || Interlocked.CompareExchange(ref _isPrintingGuard, 1, 0) != 0)
			{
				return;
			}
			// Each print gets its own temporary JPEG, which is deleted in finally whether printing
			// succeeded or failed.
			string tempPrintFile = Path.Combine(Path.GetTempPath(), $"gn_raw_print_{Guid.NewGuid():N}.jpg");
			try
			{
				string srcPath = SelectedSessionRawPhoto.EffectivePath;
				if (!File.Exists(srcPath))
				{
					ShowNonBlockingWarning("Không tìm thấy tệp ảnh cần in.", "Lỗi in ấn");
					return;
				}
				PrinterProfile profile = SelectedDnpProfile ?? GetTargetPrinterProfile(null, null);
				if (profile == null || !profile.IsConfigured)
				{
					ShowNonBlockingWarning("Chưa cấu hình máy in DNP DS-RX1 (Khổ 4x6).\nVui lòng vào Menu Cài đặt -> Tab 'Máy in & In ấn' để chọn thiết bị máy in trước.", "Máy in chưa sẵn sàng");
					return;
				}
				int quantity = RawPhotoPrintQuantity;
				// A quantity of 0 or less is treated as 1.
				if (quantity <= 0)
				{
					quantity = 1;
				}
				// Limits apply only when the event enables them, and each limit only when it is
				// above 0. The event-wide check runs before the printer-1 check. Example:
				// EventPrintLimit 100 with 3 remaining refuses a request for 5.
				if (SelectedEvent?.EnablePrintLimits ?? false)
				{
					if (SelectedEvent.EventPrintLimit > 0 && quantity > SelectedEvent.EventPrintRemaining)
					{
						ShowNonBlockingWarning($"Sự kiện không đủ hạn mức in!\nCòn lại: {SelectedEvent.EventPrintRemaining} bản, yêu cầu: {quantity} bản.", "Hết hạn mức in");
						return;
					}
					if (SelectedEvent.Printer1Limit > 0 && quantity > SelectedEvent.Printer1Remaining)
					{
						ShowNonBlockingWarning($"Máy in 1 đã vượt quá hạn mức in ấn!\nCòn lại: {SelectedEvent.Printer1Remaining} tấm, yêu cầu: {quantity} tấm.", "Hết hạn mức in Máy 1");
						return;
					}
				}
				// A profile DPI of 0 or less falls back to 600.
				int targetDpi = ((profile.Dpi > 0) ? profile.Dpi : 600);
				StatusText = $"Đang chuẩn bị in ảnh khổ 4x6 @ {targetDpi} DPI ({quantity} bản)...";
				bool wasRotated = false;
				// The rotation is read on the UI thread before the work moves to the worker
				// thread.
				int manualRot = ((SelectedSessionRawPhoto != null) ? SelectedSessionRawPhoto.UserRotationAngle : 0);
				// Preparation and encoding run on a worker thread so the window stays responsive.
				// wasRotated is set through the out parameter inside the lambda and read after the
				// await. The bitmap is disposed once the JPEG is written at quality 98.
				await Task.Run(delegate
				{
					using (Bitmap img = PrinterService.Prepare4x6PrintBitmap(srcPath, targetDpi, out wasRotated, manualRot))
					{
						PrinterService.SaveHighQualityJpeg(img, tempPrintFile, 98L);
					}
				});
				// Sending the print job also runs off the UI thread, passing the 6x4 size and the
				// quantity.
				await Task.Run(delegate
				{
					_printerService.PrintImage(tempPrintFile, profile, quantity, true, "6x4", false, null, null, 0, 0, 0, null);
				});
				// Counters change only after the print call returns without throwing. The quantity
				// is also counted as overtime when the session is flagged overtime or the event's
				// booking time limit has now passed.
				if (SelectedEvent != null)
				{
					SelectedEvent.PrintCount += quantity;
					SelectedEvent.Printer1PrintCount += quantity;
					SelectedEvent.PrintPhotoCount += quantity;
					if (_isCurrentSessionOvertime || (SelectedEvent.IsBookingTimeLimitEnabled && SelectedEvent.IsOvertime(DateTime.Now)))
					{
						SelectedEvent.OvertimePrintCount += quantity;
					}
					RequestAutoSaveEvents();
					UpdatePrintModalState();
					AddRealActivity($"In ảnh ({quantity} bản 4x6)", "🖨", "Máy in " + profile.WindowsPrinterName, "#10B981");
				}
				// The status note depends on whether preparation rotated the image.
				string rotNote = (wasRotated ? "Ảnh dọc đã tự động xoay ngang chuẩn 4x6 tràn viền." : "Ảnh chuẩn 4x6 tràn viền.");
				StatusText = $"Đã gửi lệnh in {quantity} bản ảnh tới máy in {profile.Name}. ({rotNote})";
				ShowCameraNotice($"Đã gửi lệnh in {quantity} bản ảnh khổ 4x6 tới {profile.WindowsPrinterName}.", false);
			}
			catch (Exception ex)
			{
				ShowError(ex);
			}
			finally
			{
				try
				{
					// Deletion errors are swallowed so they cannot hide the print result or stop
					// the guard from being released.
					if (File.Exists(tempPrintFile))
					{
						File.Delete(tempPrintFile);
					}
				}
				catch
				{
				}
				Interlocked.Exchange(ref _isPrintingGuard, 0);
			}
		}

		private void PrintGalleryPhoto_Click(object sender, RoutedEventArgs e)
		{
			if (_isGalleryViewingRawShots)
			{
				PrintSelectedGalleryRawShot_Click(sender, e);
			}
			else
			{
				PrintGalleryFrame_Click(sender, e);
			}
		}

		/// <summary>
		/// Sharing opens the same session QR flow as the QR button.
		/// </summary>
		private void ShareGalleryPhoto_Click(object sender, RoutedEventArgs e)
		{
			OpenGalleryQr_Click(sender, e);
		}
	}
}
