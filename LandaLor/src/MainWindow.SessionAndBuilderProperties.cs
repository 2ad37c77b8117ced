/*
 * Supplies the window's bindable session, status and frame-builder properties. Each setter stores
 * its value through SetProperty, which raises a change notification so bound controls update. Some
 * setters also refresh a dependent hint or apply a size preset. Numeric and output-kind settings
 * are clamped or defaulted before they are stored. NotifyLiveSharingVisibilities refreshes the
 * capture-slot properties and then announces every booth, mask and sharing property, so bindings
 * re-read them after the booth state changes.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using QRCoder;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Raises a change notification for each listed property so the display re-reads all of them in
    /// one pass. A new booth, mask or sharing property that the display depends on must be added
    /// here, or it will not refresh when this runs.
    /// </summary>
    public void NotifyLiveSharingVisibilities()
    {
        RefreshCaptureSlotProperties();
        OnPropertyChanged(nameof(BoothCancelButtonVisibility));
        OnPropertyChanged(nameof(BoothReviewActionsVisibility));
        OnPropertyChanged(nameof(IntermediateCapturePreviewVisibility));
        OnPropertyChanged(nameof(BoothPhotoSelectionVisibility));
        OnPropertyChanged(nameof(LiveViewMaskVisibility));
        OnPropertyChanged(nameof(LiveViewGradientOverlayVisibility));
        OnPropertyChanged(nameof(LiveViewMaskScreenRect));
        OnPropertyChanged(nameof(LiveViewMaskCutoutRect));
        OnPropertyChanged(nameof(LiveViewMaskBorderMargin));
        OnPropertyChanged(nameof(LiveViewMaskCutoutLeft));
        OnPropertyChanged(nameof(LiveViewMaskCutoutTop));
        OnPropertyChanged(nameof(LiveViewMaskCutoutWidth));
        OnPropertyChanged(nameof(LiveViewMaskCutoutHeight));
        OnPropertyChanged(nameof(LiveViewMaskBadgeText));
        OnPropertyChanged(nameof(CanConfirmPhotoSelection));
        OnPropertyChanged(nameof(PhotoSelectionProgressText));
        OnPropertyChanged(nameof(PhotoSelectionBottomHint));
        OnPropertyChanged(nameof(ConfirmButtonBackground));
        OnPropertyChanged(nameof(TemplateOverlayImage));
        OnPropertyChanged(nameof(LiveSharingRetakeVisibility));
        OnPropertyChanged(nameof(LiveSharingQuantityVisibility));
        OnPropertyChanged(nameof(LiveSharingPrintVisibility));
        OnPropertyChanged(nameof(LiveSharingQrVisibility));
        OnPropertyChanged(nameof(LiveSharingDoneVisibility));
        OnPropertyChanged(nameof(LiveSharingFlipVisibility));
        OnPropertyChanged(nameof(LiveSharingFiltersVisibility));
        OnPropertyChanged(nameof(BoothManualRecordButtonVisibility));
        OnPropertyChanged(nameof(BoothRecordIdleVisibility));
        OnPropertyChanged(nameof(BoothRecordActiveVisibility));
        OnPropertyChanged(nameof(SelectedSharingButton));
        OnPropertyChanged(nameof(SelectedSharingButtonLabel));
    }

    /// <summary>
    /// With no current session this shows the placeholder text; otherwise the session's SessionId
    /// is put into the title.
    /// </summary>
    public string SessionTitle => _currentSession is null ? "Chưa có lượt chụp" : $"Lượt chụp {_currentSession.SessionId}";
    /// <summary>
    /// Builds the summary from the selected template's fields, e.g. name A, 1200 by 1800,
    /// RequiredPhotos 4 and OutputKind 4x6 give "A: 1200x1800px, cần 4 tấm, xuất 4x6.".
    /// </summary>
    public string SelectedTemplateSummary => SelectedTemplate is null
        ? "Chưa chọn khung."
        : $"{SelectedTemplate.Name}: {SelectedTemplate.Width}x{SelectedTemplate.Height}px, cần {SelectedTemplate.RequiredPhotos} tấm, xuất {SelectedTemplate.OutputKind}.";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private BitmapImage? _templateBuilderPreviewImage;
    public BitmapImage? TemplateBuilderPreviewImage
    {
        get => _templateBuilderPreviewImage;
        set
        {
            // SetProperty's result gates the extra notification, so TemplateBuilderHint is
            // announced only when the preview actually changes, because the hint depends on
            // whether a preview exists.
            if (SetProperty(ref _templateBuilderPreviewImage, value))
                OnPropertyChanged(nameof(TemplateBuilderHint));
        }
    }

    /// <summary>
    /// The hint is empty once a preview image is set and shows the import instructions while it is
    /// null.
    /// </summary>
    public string TemplateBuilderHint => TemplateBuilderPreviewImage is null
        ? "Nhập một file PNG khung ảnh, sau đó nhận diện ô trong suốt hoặc tự tạo slot."
        : "";

    public string CustomFramePath
    {
        get => _customFramePath;
        set
        {
            if (SetProperty(ref _customFramePath, value))
            {
                // Announces the hint again whenever the frame path changes.
                OnPropertyChanged(nameof(TemplateBuilderHint));
            }
        }
    }

    public string CustomTemplateName { get => _customTemplateName; set => SetProperty(ref _customTemplateName, value); }
    public string SelectedTemplateSizePreset
    {
        get => _selectedTemplateSizePreset;
        set
        {
            // The preset is applied only when the value actually changes, so assigning the same
            // preset a second time does not apply it again.
            if (SetProperty(ref _selectedTemplateSizePreset, value))
                ApplyTemplateSizePreset(value);
        }
    }
    public string SelectedLayoutPreset { get => _selectedLayoutPreset; set => SetProperty(ref _selectedLayoutPreset, value); }
    /// <summary>
    /// Null, empty or whitespace input is stored as "4x6", so an empty entry box falls back to that
    /// output kind.
    /// </summary>
    public string CustomOutputKind { get => _customOutputKind; set => SetProperty(ref _customOutputKind, string.IsNullOrWhiteSpace(value) ? "4x6" : value); }
    /// <summary>
    /// The stored value is never below 1; entering 0 or -5 stores 1.
    /// </summary>
    public int CustomTemplateWidth { get => _customTemplateWidth; set => SetProperty(ref _customTemplateWidth, Math.Max(1, value)); }
    public int CustomTemplateHeight { get => _customTemplateHeight; set => SetProperty(ref _customTemplateHeight, Math.Max(1, value)); }
    /// <summary>
    /// At least one slot is always kept, so a value of 0 stores 1.
    /// </summary>
    public int CustomSlotCount { get => _customSlotCount; set => SetProperty(ref _customSlotCount, Math.Max(1, value)); }
    /// <summary>
    /// Extra shots may be zero but never negative; -2 stores 0.
    /// </summary>
    public int CustomTemplateExtraShots { get => _customTemplateExtraShots; set => SetProperty(ref _customTemplateExtraShots, Math.Max(0, value)); }
    private TemplateSlotDraft? _selectedCustomSlot;
    public TemplateSlotDraft? SelectedCustomSlot { get => _selectedCustomSlot; set => SetProperty(ref _selectedCustomSlot, value); }
}
