/*
 * Keeps the booth's events as one JSON list at AppPaths.UserEventsPath. Load reads that list, runs
 * every event through EnsureEventDefaults, removes frame assignments from starter events that were
 * never used, and writes the list back only when that removal changed something. Save always
 * rewrites the whole file from the sequence it is given, so callers pass the full list and not a
 * single event. CreateDefaultEvent and Duplicate build new EventDefinition objects in memory and
 * give each its own data directory, but neither one saves. EnsureEventDefaults is static and
 * changes the event in place: it fills blanks, moves certain stored layout values to current ones,
 * and forces some sharing and printing settings on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LandaLor.Models;

namespace LandaLor.Services;

/// <summary>
/// Has no fields. Every method works on the file path from AppPaths or on the EventDefinition
/// passed in, so one instance can be shared or a new one made for each use.
/// </summary>
public sealed class EventRepository
{
    /// <summary>
    /// Returns the stored events after repair. With no file on disk it returns an empty list and
    /// writes nothing. The templates argument is only passed on to EnsureEventDefaults.
    /// </summary>
    public IReadOnlyList<EventDefinition> Load(IEnumerable<TemplateDefinition> templates)
    {
        // A missing file is the only case checked here. What happens when the file exists but
        // cannot be read or parsed is left to JsonFile.Read.
        var events = File.Exists(AppPaths.UserEventsPath)
            ? JsonFile.Read<List<EventDefinition>>(AppPaths.UserEventsPath)
            : new List<EventDefinition>();

        // Only the template clearing below sets this flag. Repairs made by EnsureEventDefaults
        // alone do not set it, so those repairs stay in memory until some later call to Save.
        bool changed = false;
        // Events are changed in place, so the list returned at the end is the repaired list.
        foreach (var e in events)
        {
            // Defaults are filled before the starter-name check, so TemplateIds is already a
            // non-null list when the condition reads it.
            EnsureEventDefaults(e, templates);
            // Xóa mẫu gán ngầm cho các sự kiện default mồi
            if (e.TemplateIds != null && e.TemplateIds.Count > 0 &&
                (e.Name.Contains("Đám cưới (Wedding)", StringComparison.OrdinalIgnoreCase) ||
                 e.Name.Contains("Sinh nhật (Birthday)", StringComparison.OrdinalIgnoreCase) ||
                 e.Name.Contains("Sự kiện Doanh nghiệp (Corporate)", StringComparison.OrdinalIgnoreCase) ||
                 e.Name.StartsWith("Tiệc Cưới #", StringComparison.OrdinalIgnoreCase) ||
                 e.Name.StartsWith("Tiệc Sinh Nhật #", StringComparison.OrdinalIgnoreCase) ||
                 e.Name.StartsWith("Sự Kiện Doanh Nghiệp #", StringComparison.OrdinalIgnoreCase)))
            {
                // Chỉ xóa mẫu cho các sự kiện mồi chưa có dữ liệu (chụp = 0, phiên = 0)
                if (e.PhotoCount == 0 && e.SessionCount == 0)
                {
                    // The list is cleared in place rather than replaced, so any other reference to
                    // the same list also sees it empty. Names are matched without regard to case:
                    // by Contains for the three names in brackets and by StartsWith for the three
                    // numbered prefixes. Example: a numbered birthday starter with 2 template ids,
                    // PhotoCount 0 and SessionCount 0 loses both ids, while the same event with
                    // PhotoCount 1 keeps them.
                    e.TemplateIds.Clear();
                    changed = true;
                }
            }
        }

        // Writing only when something changed avoids rewriting the file on every start. Once an
        // event's ids are cleared, later loads find its list empty and skip it, so this write
        // happens at most once for each unused starter event.
        if (changed)
        {
            // Writes the whole repaired list, so defaults filled in during this pass are saved
            // along with the cleared ids.
            Save(events);
        }

        // The returned object is the same list that may have just been saved. Callers change it
        // and pass it back to Save.
        return events;
    }

    /// <summary>
    /// Calls ToList before writing, so a lazy query is enumerated only once. The file always holds
    /// exactly the events in this sequence, and any event left out of it disappears from disk.
    /// </summary>
    public void Save(IEnumerable<EventDefinition> events)
    {
        JsonFile.Write(AppPaths.UserEventsPath, events.ToList());
    }

    /// <summary>
    /// Builds a starter event dated today, with sample customer details and no frames, for the user
    /// to configure. It is not added to any list and not saved here.
    /// </summary>
    public EventDefinition CreateDefaultEvent(IEnumerable<TemplateDefinition> templates)
    {
        // A null templates argument becomes an empty list, so EnsureEventDefaults always receives
        // a non-null list from this method.
        var template_list = templates?.ToList() ?? new List<TemplateDefinition>();

        // Tạo sự kiện mẫu mặc định, KHÔNG gán Khung ảnh (TemplateIds) ngầm để gợi ý người dùng cấu hình
        var custom_event = new EventDefinition
        {
            Id = SlugHelper.GenerateEventId("Sự kiện mặc định", DateTime.Today),
            Name = "Sự kiện mặc định",
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
            EventDate = DateTime.Today,
            EventTime = "14:30",
            EventKind = "Sự kiện cưới",
            Location = "Hà Nội",
            CustomerName = "Nguyễn Văn A",
            CustomerPhone = "0912345678",
            Status = "Đang chạy",
            IsArchived = false,
            AdminPin = "1234",
            TemplateIds = new List<string>() // Trống hoàn toàn
        };

        // DataDirectory is derived from Id and Name, so it can only be set after the initializer
        // has assigned both.
        custom_event.DataDirectory = AppPaths.GetEventDataRoot(custom_event.Id, custom_event.Name);
        // The bundle is applied before EnsureEventDefaults, so the defaults pass runs over
        // whatever the bundle set. The six sharing buttons that EnsureEventDefaults switches on
        // end up on even if the bundle switched them off.
        SharingScreenLayout.ApplyDefaultBundleToEvent(custom_event);
        // Fills every remaining blank, such as shot delays of 7, 7 and 3 seconds and the booking
        // hours, so the new event matches one that came through Load.
        EnsureEventDefaults(custom_event, template_list);

        return custom_event;
    }

    /// <summary>
    /// Makes a new event from the source's settings, with a new id and the name with " - Copy"
    /// added. includeMedia decides whether media paths and template ids are carried over. Example:
    /// a source named "Party" gives a copy named "Party - Copy", and its id is generated from that
    /// name and source.EventDate, not from today.
    /// </summary>
    public EventDefinition Duplicate(EventDefinition source, bool includeMedia = false)
    {
        // Every property is copied by hand, so any EventDefinition property not listed here stays
        // at its initial value in the copy. PhotoCount, SessionCount and the print and share
        // counters are copied, not reset. CreatedAt and UpdatedAt become now, IsArchived becomes
        // false, and LiveViewRecordDirectory is set to the folder under the application directory
        // instead of the source's folder. Only TemplateIds and SharingLayout get new instances;
        // everything else is assigned directly.
        var copy = new EventDefinition
        {
            Id = SlugHelper.GenerateEventId(source.Name + " - Copy", source.EventDate),
            Name = source.Name + " - Copy",
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
            EventDate = source.EventDate,
            EventTime = source.EventTime,
            EventKind = source.EventKind,

            IsArchived = false,
            AdminPin = source.AdminPin,

            WelcomeMediaPath = includeMedia ? source.WelcomeMediaPath : null,
            WelcomeThemeKey = source.WelcomeThemeKey,
            WelcomeTitle = source.WelcomeTitle,
            WelcomeSubtitle = source.WelcomeSubtitle,
            WelcomeCtaText = source.WelcomeCtaText,
            WelcomeTitleOffsetX = source.WelcomeTitleOffsetX,
            WelcomeTitleOffsetY = source.WelcomeTitleOffsetY,
            WelcomeTitleFontSize = source.WelcomeTitleFontSize,
            WelcomeTitleColor = source.WelcomeTitleColor,
            WelcomeTitleFontFamily = source.WelcomeTitleFontFamily,
            WelcomeSubtitleOffsetX = source.WelcomeSubtitleOffsetX,
            WelcomeSubtitleOffsetY = source.WelcomeSubtitleOffsetY,
            WelcomeSubtitleFontSize = source.WelcomeSubtitleFontSize,
            WelcomeSubtitleColor = source.WelcomeSubtitleColor,
            WelcomeSubtitleFontFamily = source.WelcomeSubtitleFontFamily,
            WelcomeCtaOffsetX = source.WelcomeCtaOffsetX,
            WelcomeCtaOffsetY = source.WelcomeCtaOffsetY,
            WelcomeCtaFontSize = source.WelcomeCtaFontSize,
            WelcomeCtaColor = source.WelcomeCtaColor,
            WelcomeCtaBgColor = source.WelcomeCtaBgColor,
            WelcomeCtaFontFamily = source.WelcomeCtaFontFamily,
            WelcomeCtaWidth = source.WelcomeCtaWidth,
            WelcomeCtaHeight = source.WelcomeCtaHeight,
            WelcomeShowModeButtons = source.WelcomeShowModeButtons,
            WelcomeAnimatedOverlayEnabled = source.WelcomeAnimatedOverlayEnabled,
            VirtualAttendantEnabled = source.VirtualAttendantEnabled,
            VoicePromptEnabled = source.VoicePromptEnabled,
            WelcomeSlideSeconds = source.WelcomeSlideSeconds,

            PhotoModeEnabled = source.PhotoModeEnabled,
            GifModeEnabled = source.GifModeEnabled,
            BoomerangModeEnabled = source.BoomerangModeEnabled,
            VideoModeEnabled = source.VideoModeEnabled,
            Mode360Enabled = source.Mode360Enabled,
            BeautyFilterEnabled = source.BeautyFilterEnabled,
            DigitalPropsEnabled = source.DigitalPropsEnabled,
            BackgroundRemovalEnabled = source.BackgroundRemovalEnabled,
            SurveyEnabled = source.SurveyEnabled,
            WatermarkEnabled = source.WatermarkEnabled,

            ShowLiveView = source.ShowLiveView,
            MirrorLiveView = source.MirrorLiveView,
            AutoMirrorCapturedPhoto = source.AutoMirrorCapturedPhoto,
            ShowCapturedPhotoFlipButton = source.ShowCapturedPhotoFlipButton,
            ShowCancelButton = source.ShowCancelButton,
            ShowLayoutPreview = source.ShowLayoutPreview,
            LayoutPreviewPosition = source.LayoutPreviewPosition,
            LayoutPreviewMode = source.LayoutPreviewMode,
            LayoutPreviewSize = source.LayoutPreviewSize,
            LayoutPreviewOffsetX = source.LayoutPreviewOffsetX,
            LayoutPreviewOffsetY = source.LayoutPreviewOffsetY,
            CountdownNumberStyle = source.CountdownNumberStyle,

            SharingShowEmail = source.SharingShowEmail,
            SharingShowSms = source.SharingShowSms,
            SharingShowViewPhotos = source.SharingShowViewPhotos,
            SharingShowRetake = source.SharingShowRetake,
            SharingShowQr = source.SharingShowQr,
            SharingShowPrint = source.SharingShowPrint,
            SharingShowDone = source.SharingShowDone,
            SharingShowFlip = source.SharingShowFlip,
            HideBrandInfo = source.HideBrandInfo,
            PrintOnlyQrCode = source.PrintOnlyQrCode,
            SharingButtonPosition = source.SharingButtonPosition,
            AutoPrintAfterCapture = source.AutoPrintAfterCapture,
            ConfirmBeforePrint = source.ConfirmBeforePrint,
            ProtectFrameColorsOnPrint = source.ProtectFrameColorsOnPrint,
            FirstShotDelaySeconds = source.FirstShotDelaySeconds,
            NextShotDelaySeconds = source.NextShotDelaySeconds,
            PhotoReviewSeconds = source.PhotoReviewSeconds,

            TemplateSelectionBackgroundPath = includeMedia ? source.TemplateSelectionBackgroundPath : null,
            TemplateSelectionBackgroundBlur = source.TemplateSelectionBackgroundBlur,
            TemplateSelectionBackgroundOpacity = source.TemplateSelectionBackgroundOpacity,

            SharingBackgroundPath = includeMedia ? source.SharingBackgroundPath : null,
            SharingBackgroundBlur = source.SharingBackgroundBlur,
            SharingBackgroundOpacity = source.SharingBackgroundOpacity,

            AutoCreateGif = source.AutoCreateGif,
            AutoCreateVideo = source.AutoCreateVideo,
            SessionVideoFrameDuration = source.SessionVideoFrameDuration,
            SessionVideoIncludeFrame = source.SessionVideoIncludeFrame,

            AutoRecordLiveView = source.AutoRecordLiveView,
            LiveViewRecordingEnabled = source.LiveViewRecordingEnabled,
            LiveViewRecOffsetX = source.LiveViewRecOffsetX,
            LiveViewRecOffsetY = source.LiveViewRecOffsetY,
            LiveViewRecSize = source.LiveViewRecSize,
            BoothCloseButtonOffsetX = source.BoothCloseButtonOffsetX,
            BoothCloseButtonOffsetY = source.BoothCloseButtonOffsetY,
            BoothCloseButtonSize = source.BoothCloseButtonSize,
            LiveViewRecordMode = source.LiveViewRecordMode,
            LiveViewRecordDirectory = Path.Combine(AppContext.BaseDirectory, "video live view"),
            LiveViewRecordQuality = source.LiveViewRecordQuality,
            LiveViewRecordMirror = source.LiveViewRecordMirror,
            VideoFormat = source.VideoFormat,

            WelcomeShowLogo = source.WelcomeShowLogo,
            WelcomeShowTitle = source.WelcomeShowTitle,
            WelcomeShowSubtitle = source.WelcomeShowSubtitle,
            WelcomeShowCta = source.WelcomeShowCta,
            WelcomeLogoWidth = source.WelcomeLogoWidth,
            WelcomeLogoHeight = source.WelcomeLogoHeight,
            WelcomeLogoOffsetX = source.WelcomeLogoOffsetX,
            WelcomeLogoOffsetY = source.WelcomeLogoOffsetY,
            WelcomeLogoRotation = source.WelcomeLogoRotation,
            WelcomeCustomLogoPath = includeMedia ? source.WelcomeCustomLogoPath : null,
            WelcomeDimOpacity = source.WelcomeDimOpacity,
            WelcomeMediaStretch = source.WelcomeMediaStretch,
            AdminLockSize = source.AdminLockSize,
            AdminLockOpacity = source.AdminLockOpacity,
            AdminLockOffsetX = source.AdminLockOffsetX,
            AdminLockOffsetY = source.AdminLockOffsetY,
            AdminLockRotation = source.AdminLockRotation,
            AdminLockCorner = source.AdminLockCorner,
            WelcomeShowRecentAlbum = source.WelcomeShowRecentAlbum,
            WelcomeScreenEnabled = source.WelcomeScreenEnabled,
            HideAdminBarOnGuestScreen = source.HideAdminBarOnGuestScreen,
            IdleReturnSeconds = source.IdleReturnSeconds,
            PreferredScreenAspect = source.PreferredScreenAspect,
            WelcomeRecentAlbumCorner = source.WelcomeRecentAlbumCorner,
            WelcomeRecentAlbumWidth = source.WelcomeRecentAlbumWidth,
            WelcomeRecentAlbumHeight = source.WelcomeRecentAlbumHeight,
            WelcomeRecentAlbumOffsetX = source.WelcomeRecentAlbumOffsetX,
            WelcomeRecentAlbumOffsetY = source.WelcomeRecentAlbumOffsetY,
            WelcomeRecentAlbumRotation = source.WelcomeRecentAlbumRotation,
            CaptureModeKind = source.CaptureModeKind,
            ExtraShotsCount = source.ExtraShotsCount,
            PhotoSelectionMinutes = source.PhotoSelectionMinutes,
            SelfSessionMinutes = source.SelfSessionMinutes,
            SelfExtraShotsCount = source.SelfExtraShotsCount,
            CameraIso = source.CameraIso,
            CameraShutterSpeed = source.CameraShutterSpeed,
            CameraAperture = source.CameraAperture,
            CameraWhiteBalance = source.CameraWhiteBalance,
            CameraFocusMode = source.CameraFocusMode,
            CameraExposureComp = source.CameraExposureComp,
            Location = source.Location,
            CustomerName = source.CustomerName,
            CustomerPhone = source.CustomerPhone,
            Status = source.Status,
            ColorEffectEnabled = source.ColorEffectEnabled,
            CreativeFiltersEnabled = source.CreativeFiltersEnabled,
            StickersEnabled = source.StickersEnabled,
            EventLogoEnabled = source.EventLogoEnabled,
            SharingShowSocial = source.SharingShowSocial,
            CameraModel = source.CameraModel,
            CameraStatusText = source.CameraStatusText,
            Printer1Model = source.Printer1Model,
            Printer1StatusText = source.Printer1StatusText,
            Printer2Model = source.Printer2Model,
            Printer2StatusText = source.Printer2StatusText,
            PrintToBothPrinters = source.PrintToBothPrinters,
            PrintButtonText = source.PrintButtonText,
            PrintingMessage = source.PrintingMessage,
            EnablePrintLimits = source.EnablePrintLimits,
            Printer1Limit = source.Printer1Limit,
            Printer1PrintCount = source.Printer1PrintCount,
            Printer2Limit = source.Printer2Limit,
            Printer2PrintCount = source.Printer2PrintCount,
            MaxPrintsPerSession = source.MaxPrintsPerSession,
            TabletModel = source.TabletModel,
            TabletStatusText = source.TabletStatusText,
            NetworkName = source.NetworkName,
            NetworkStatusText = source.NetworkStatusText,
            PhotoCount = source.PhotoCount,
            SessionCount = source.SessionCount,
            PrintCount = source.PrintCount,
            PrintPhotoCount = source.PrintPhotoCount,
            PrintA4Count = source.PrintA4Count,
            ShareCount = source.ShareCount,
            IsBookingTimeLimitEnabled = source.IsBookingTimeLimitEnabled,
            BookingStartTime = source.BookingStartTime,
            BookingEndTime = source.BookingEndTime,
            OvertimePolicy = source.OvertimePolicy,
            OvertimeSessionCount = source.OvertimeSessionCount,
            OvertimePhotoCount = source.OvertimePhotoCount,
            OvertimePrintCount = source.OvertimePrintCount,
            TemplateIds = includeMedia ? source.TemplateIds?.ToList() ?? new List<string>() : new List<string>(),

            BeautySamplePhotoPath = includeMedia ? source.BeautySamplePhotoPath : null,
            BeautySmoothEnabled = source.BeautySmoothEnabled,
            BeautySmoothIntensity = source.BeautySmoothIntensity,
            BeautyBrightenEnabled = source.BeautyBrightenEnabled,
            BeautyBrightenIntensity = source.BeautyBrightenIntensity,
            BeautyBlemishEnabled = source.BeautyBlemishEnabled,
            BeautyBlemishIntensity = source.BeautyBlemishIntensity,
            BeautyContourEnabled = source.BeautyContourEnabled,
            BeautyContourIntensity = source.BeautyContourIntensity,
            BeautySmileEyesEnabled = source.BeautySmileEyesEnabled,
            BeautySmileEyesIntensity = source.BeautySmileEyesIntensity,
            BeautyAutoApply = source.BeautyAutoApply,
            AllowGuestFilters = source.AllowGuestFilters,
        };

        // When the source has no layout, copy.SharingLayout keeps the initial value that
        // EventDefinition gives it.
        if (source.SharingLayout != null)
        {
            try
            {
                // The JSON round trip makes a separate copy of the layout, so editing the copy's
                // buttons never changes the source. The copy holds only what System.Text.Json
                // serializes, such as public properties with getters and setters.
                var json = System.Text.Json.JsonSerializer.Serialize(source.SharingLayout);
                copy.SharingLayout = System.Text.Json.JsonSerializer.Deserialize<SharingScreenLayout>(json) ?? new SharingScreenLayout();
            }
            catch
            {
                // Any serialization error falls back to an empty layout instead of failing the
                // whole copy.
                copy.SharingLayout = new SharingScreenLayout();
            }
        }

        // Built from the new id and name, so the copy gets its own data folder. Media paths copied
        // when includeMedia is true still point at the files the source uses.
        copy.DataDirectory = AppPaths.GetEventDataRoot(copy.Id, copy.Name);
        // Returned without running EnsureEventDefaults and without saving. The caller decides when
        // to repair and store the copy.
        return copy;
    }

    /// <summary>
    /// Changes the event in place in three ways. Blank strings and numbers that are zero or
    /// negative get a default. Specific stored values for positions, colours, weights, status and
    /// folders are mapped to current ones. Several sharing and printing settings are overwritten on
    /// every call, whatever value they held.
    /// </summary>
    public static void EnsureEventDefaults(EventDefinition eventDefinition, IEnumerable<TemplateDefinition>? templates = null)
    {
        // A blank id gets a new Guid in "N" format, 32 hex characters with no dashes. This must
        // happen before the data directory is built, because that path comes from the id.
        if (string.IsNullOrWhiteSpace(eventDefinition.Id))
        {
            eventDefinition.Id = Guid.NewGuid().ToString("N");
        }

        // When the folder is unset or no longer exists on disk, it is rebuilt from id and name.
        // When the folder exists, it goes to ResolveEventDataDirectory with the id and name, but
        // only if the name is not blank; with a blank name the stored folder is kept.
        if (string.IsNullOrWhiteSpace(eventDefinition.DataDirectory) || !System.IO.Directory.Exists(eventDefinition.DataDirectory))
        {
            eventDefinition.DataDirectory = AppPaths.GetEventDataRoot(eventDefinition.Id, eventDefinition.Name);
        }
        else if (!string.IsNullOrWhiteSpace(eventDefinition.Name))
        {
            eventDefinition.DataDirectory = AppPaths.ResolveEventDataDirectory(eventDefinition.DataDirectory, eventDefinition.Id, eventDefinition.Name);
        }

        // Guarantees a non-null list, so Load and other callers can read Count and call Clear
        // without checking for null.
        if (eventDefinition.TemplateIds == null)
        {
            eventDefinition.TemplateIds = new List<string>();
        }

        // A blank position, or "Ẩn" ("hidden") in any case, becomes the left-hand position. As a
        // result, the preview position can never stay stored as hidden after this pass.
        if (string.IsNullOrWhiteSpace(eventDefinition.LayoutPreviewPosition) ||
            eventDefinition.LayoutPreviewPosition.Equals("Ẩn", StringComparison.OrdinalIgnoreCase))
        {
            eventDefinition.LayoutPreviewPosition = "Bên trái";
        }

        if (string.IsNullOrWhiteSpace(eventDefinition.LayoutPreviewMode))
        {
            eventDefinition.LayoutPreviewMode = "Ô thumbnail từng ảnh";
        }

        if (string.IsNullOrWhiteSpace(eventDefinition.LayoutPreviewSize))
        {
            eventDefinition.LayoutPreviewSize = "Vừa (180px)";
        }

        // Zero or negative counts as unset: a stored FirstShotDelaySeconds of 0 becomes 7, while 1
        // or more is kept. The next-shot delay and the review time below follow the same rule,
        // with defaults of 7 and 3.
        if (eventDefinition.FirstShotDelaySeconds <= 0)
        {
            eventDefinition.FirstShotDelaySeconds = 7;
        }

        if (eventDefinition.NextShotDelaySeconds <= 0)
        {
            eventDefinition.NextShotDelaySeconds = 7;
        }

        if (eventDefinition.PhotoReviewSeconds <= 0)
        {
            eventDefinition.PhotoReviewSeconds = 3;
        }

        if (string.IsNullOrWhiteSpace(eventDefinition.CountdownNumberStyle))
        {
            eventDefinition.CountdownNumberStyle = "TransparentWhiteOutline";
        }

        // Opacity 0 counts as unset and becomes 100, so a background saved fully transparent
        // cannot keep that value. Any positive value stays.
        if (eventDefinition.TemplateSelectionBackgroundOpacity <= 0)
        {
            eventDefinition.TemplateSelectionBackgroundOpacity = 100;
        }

        if (eventDefinition.SharingBackgroundOpacity <= 0)
        {
            eventDefinition.SharingBackgroundOpacity = 100;
        }

        // These six sharing buttons are switched on every time, overriding values loaded from
        // disk, set by a bundle or copied by Duplicate. SharingShowSms, SharingShowViewPhotos and
        // SharingShowFlip are left as they are.
        eventDefinition.SharingShowQr = true;
        eventDefinition.SharingShowPrint = true;
        eventDefinition.SharingShowRetake = true;
        eventDefinition.SharingShowDone = true;
        eventDefinition.SharingShowEmail = true;
        eventDefinition.SharingShowSocial = true;

        // A missing layout comes from LoadDefaultLayout, or is a new empty layout if that returns
        // null. An existing layout is repaired in the else branch instead.
        if (eventDefinition.SharingLayout == null)
        {
            // Tạo bố cục chia sẻ mặc định
            eventDefinition.SharingLayout = SharingScreenLayout.LoadDefaultLayout() ?? new SharingScreenLayout();
        }
        else
        {
            // Đảm bảo không bao giờ bị ẩn hoàn toàn do cấu hình cũ
            if (eventDefinition.SharingLayout.PhotoBox != null)
                eventDefinition.SharingLayout.PhotoBox.IsVisible = true;
            // Like the photo box just above, each of these elements is made visible only when it
            // is present, so an element that was hidden shows again. The flip button's visibility
            // is never changed here.
            if (eventDefinition.SharingLayout.FiltersStrip != null)
                eventDefinition.SharingLayout.FiltersStrip.IsVisible = true;
            if (eventDefinition.SharingLayout.RetakeButton != null)
                eventDefinition.SharingLayout.RetakeButton.IsVisible = true;
            if (eventDefinition.SharingLayout.PrintButton != null)
                eventDefinition.SharingLayout.PrintButton.IsVisible = true;
            if (eventDefinition.SharingLayout.QrButton != null)
                eventDefinition.SharingLayout.QrButton.IsVisible = true;
            if (eventDefinition.SharingLayout.DoneButton != null)
                eventDefinition.SharingLayout.DoneButton.IsVisible = true;

            // Bổ sung ảnh mặc định PNG cho các nút cũ chưa có
            if (eventDefinition.SharingLayout.DoneButton != null && string.IsNullOrWhiteSpace(eventDefinition.SharingLayout.DoneButton.CustomImagePath))
                eventDefinition.SharingLayout.DoneButton.CustomImagePath = "btn_done.png";
            // Each button whose image path is blank gets a fixed PNG file name with no folder. A
            // path the user has already set is kept.
            if (eventDefinition.SharingLayout.RetakeButton != null && string.IsNullOrWhiteSpace(eventDefinition.SharingLayout.RetakeButton.CustomImagePath))
                eventDefinition.SharingLayout.RetakeButton.CustomImagePath = "btn_retake.png";
            if (eventDefinition.SharingLayout.FlipButton != null && string.IsNullOrWhiteSpace(eventDefinition.SharingLayout.FlipButton.CustomImagePath))
                eventDefinition.SharingLayout.FlipButton.CustomImagePath = "btn_flip.png";
            if (eventDefinition.SharingLayout.PrintButton != null && string.IsNullOrWhiteSpace(eventDefinition.SharingLayout.PrintButton.CustomImagePath))
                eventDefinition.SharingLayout.PrintButton.CustomImagePath = "btn_print.png";
            if (eventDefinition.SharingLayout.QrButton != null && string.IsNullOrWhiteSpace(eventDefinition.SharingLayout.QrButton.CustomImagePath))
                eventDefinition.SharingLayout.QrButton.CustomImagePath = "btn_qr.png";
            if (eventDefinition.SharingLayout.FiltersStrip != null && string.IsNullOrWhiteSpace(eventDefinition.SharingLayout.FiltersStrip.CustomImagePath))
                eventDefinition.SharingLayout.FiltersStrip.CustomImagePath = "btn_filters.png";
        }

        // Xác nhận trước khi in luôn là true
        eventDefinition.ConfirmBeforePrint = true;

        // ConfirmBeforePrint has just been forced to true. A blank print label or printing message
        // gets a Vietnamese default meaning "Print photo" or "Sending print command...".
        if (string.IsNullOrWhiteSpace(eventDefinition.PrintButtonText))
        {
            eventDefinition.PrintButtonText = "In Ảnh";
        }

        if (string.IsNullOrWhiteSpace(eventDefinition.PrintingMessage))
        {
            eventDefinition.PrintingMessage = "Đang gửi lệnh in...";
        }

        // A per-session print limit of 0 or less becomes 5, so 0 can never stay stored here.
        // EnablePrintLimits is not touched.
        if (eventDefinition.MaxPrintsPerSession <= 0)
        {
            eventDefinition.MaxPrintsPerSession = 5;
        }

        // A blank theme key gets a fixed default key. Any key that is already set is kept as it
        // is, even if no theme exists with that key.
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeThemeKey))
        {
            eventDefinition.WelcomeThemeKey = "gn-modern-dark";
        }

        // Chuyển các vị trí tiêu đề, phụ đề và nút CTA cũ sang vị trí mặc định mới
        if (eventDefinition.WelcomeTitleOffsetY == -50 || eventDefinition.WelcomeTitleOffsetY == 0 || eventDefinition.WelcomeTitleOffsetY == -420)
        {
            // Only the exact offsets -50, 0 and -420 are moved, and the font size is reset to 32
            // at the same time, which overwrites a custom size. A title placed at exactly 0
            // therefore always ends up at -455, while one at -100 keeps both its offset and its
            // size.
            eventDefinition.WelcomeTitleOffsetY = -455;
            eventDefinition.WelcomeTitleFontSize = 32;
        }

        if (eventDefinition.WelcomeSubtitleOffsetY == 30 || eventDefinition.WelcomeSubtitleOffsetY == 0 || eventDefinition.WelcomeSubtitleOffsetY == -180)
        {
            // Same rule for the subtitle: offsets 30, 0 and -180 move to -210, and the size is
            // reset to 26.
            eventDefinition.WelcomeSubtitleOffsetY = -210;
            eventDefinition.WelcomeSubtitleFontSize = 26;
        }

        if (eventDefinition.WelcomeCtaOffsetY == 130 || eventDefinition.WelcomeCtaOffsetY == 340 || eventDefinition.WelcomeCtaOffsetY == 0 || eventDefinition.WelcomeCtaOffsetY == 420)
        {
            // The call-to-action button offsets 130, 340, 0 and 420 move to 450, and the size is
            // reset to 24. A button at 450 or any other value is left alone.
            eventDefinition.WelcomeCtaOffsetY = 450;
            eventDefinition.WelcomeCtaFontSize = 24;
        }

        // Đồng bộ mặc định trường Couple layout sự kiện cưới nếu chưa có
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeBrideName))
        {
            // The couple-layout texts are filled only when blank, so names, date and separator
            // text typed by the user are kept.
            eventDefinition.WelcomeBrideName = "Cô Dâu";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeGroomName))
        {
            eventDefinition.WelcomeGroomName = "Chú Rể";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeDateText))
        {
            eventDefinition.WelcomeDateText = "25.12.2026";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeAmpText))
        {
            eventDefinition.WelcomeAmpText = "&";
        }

        // The bride, groom, ampersand and date styles all follow one rule: blank strings and sizes
        // of 0 or less get a default. White #FFFFFF is the default colour for all four, and
        // "Normal" is the default weight.
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeBrideFontFamily))
        {
            eventDefinition.WelcomeBrideFontFamily = "Noto Serif Display";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeBrideFontWeight))
        {
            eventDefinition.WelcomeBrideFontWeight = "Normal";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeBrideColor))
        {
            eventDefinition.WelcomeBrideColor = "#FFFFFF";
        }
        if (eventDefinition.WelcomeBrideFontSize <= 0)
        {
            eventDefinition.WelcomeBrideFontSize = 64;
        }

        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeGroomFontFamily))
        {
            eventDefinition.WelcomeGroomFontFamily = "Noto Serif Display";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeGroomFontWeight))
        {
            eventDefinition.WelcomeGroomFontWeight = "Normal";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeGroomColor))
        {
            eventDefinition.WelcomeGroomColor = "#FFFFFF";
        }
        if (eventDefinition.WelcomeGroomFontSize <= 0)
        {
            eventDefinition.WelcomeGroomFontSize = 64;
        }

        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeAmpFontFamily))
        {
            eventDefinition.WelcomeAmpFontFamily = "Noto Serif Display";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeAmpFontWeight))
        {
            eventDefinition.WelcomeAmpFontWeight = "Normal";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeAmpColor))
        {
            eventDefinition.WelcomeAmpColor = "#FFFFFF";
        }
        if (eventDefinition.WelcomeAmpFontSize <= 0)
        {
            eventDefinition.WelcomeAmpFontSize = 38;
        }

        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeDateFontFamily))
        {
            eventDefinition.WelcomeDateFontFamily = "Poppins";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeDateFontWeight))
        {
            eventDefinition.WelcomeDateFontWeight = "Normal";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeDateColor))
        {
            eventDefinition.WelcomeDateColor = "#FFFFFF";
        }
        if (eventDefinition.WelcomeDateFontSize <= 0)
        {
            eventDefinition.WelcomeDateFontSize = 22;
        }

        // The title, subtitle and button weights default to "Normal" only when blank. Their texts
        // below are filled only when blank as well.
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeTitleFontWeight))
        {
            eventDefinition.WelcomeTitleFontWeight = "Normal";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeSubtitleFontWeight))
        {
            eventDefinition.WelcomeSubtitleFontWeight = "Normal";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeCtaFontWeight))
        {
            eventDefinition.WelcomeCtaFontWeight = "Normal";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeTitle))
        {
            eventDefinition.WelcomeTitle = "LANDALOR";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeCtaText))
        {
            eventDefinition.WelcomeCtaText = "CHẠM ĐỂ BẮT ĐẦU";
        }

        // This covers titles that were not moved above. A moved title already has size 32, so this
        // only catches a size of 0 or less at some other offset.
        if (eventDefinition.WelcomeTitleFontSize <= 0)
        {
            eventDefinition.WelcomeTitleFontSize = 32;
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeTitleColor))
        {
            eventDefinition.WelcomeTitleColor = "#FFFFFF";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeTitleFontFamily))
        {
            eventDefinition.WelcomeTitleFontFamily = "Playfair Display";
        }

        // The subtitle size defaults to 26 when it is 0 or less, matching the size set when the
        // subtitle is moved.
        if (eventDefinition.WelcomeSubtitleFontSize <= 0)
        {
            eventDefinition.WelcomeSubtitleFontSize = 26;
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeSubtitleColor))
        {
            eventDefinition.WelcomeSubtitleColor = "#FFFFFF";
        }

        // Levels to fix amp/date classic offsets
        if (eventDefinition.WelcomeAmpOffsetY == 10 || eventDefinition.WelcomeAmpOffsetY == 0)
        {
            // As with the title, 0 counts as a stored value to replace: an ampersand at 0 moves to
            // 38, a groom at 0 to 155 and a date at 0 to 280. So none of these three can stay at
            // vertical offset 0.
            eventDefinition.WelcomeAmpOffsetY = 38;
        }
        if (eventDefinition.WelcomeGroomOffsetY == 95 || eventDefinition.WelcomeGroomOffsetY == 0)
        {
            eventDefinition.WelcomeGroomOffsetY = 155;
        }
        if (eventDefinition.WelcomeDateOffsetY == 190 || eventDefinition.WelcomeDateOffsetY == 0)
        {
            eventDefinition.WelcomeDateOffsetY = 280;
        }

        // Apart from blank, the exact colour #E2E8F0, in any case, is replaced with white.
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeSubtitleColor) || string.Equals(eventDefinition.WelcomeSubtitleColor, "#E2E8F0", StringComparison.OrdinalIgnoreCase))
        {
            eventDefinition.WelcomeSubtitleColor = "#FFFFFF";
        }

        // Bride and groom names are never shown in bold
        if (string.Equals(eventDefinition.WelcomeBrideFontWeight, "Bold", StringComparison.OrdinalIgnoreCase))
        {
            // Only the exact weight "Bold", in any case, is changed. Other heavy weights are kept.
            eventDefinition.WelcomeBrideFontWeight = "Normal";
        }
        if (string.Equals(eventDefinition.WelcomeGroomFontWeight, "Bold", StringComparison.OrdinalIgnoreCase))
        {
            eventDefinition.WelcomeGroomFontWeight = "Normal";
        }

        // The fallback recording folder is a subfolder named "video live view" under
        // AppContext.BaseDirectory, the application's base directory.
        string defaultVideoDir = Path.Combine(AppContext.BaseDirectory, "video live view");
        // A blank path, or any path that contains the given Documents fragment in any case, is
        // reset. The test is a substring match, so deeper folders under that fragment are reset
        // too.
        if (string.IsNullOrWhiteSpace(eventDefinition.LiveViewRecordDirectory) ||
            eventDefinition.LiveViewRecordDirectory.Contains("Documents\\video\\landalor", StringComparison.OrdinalIgnoreCase))
        {
            eventDefinition.LiveViewRecordDirectory = defaultVideoDir;
        }
        else
        {
            try
            {
                // GetPathRoot returns the drive root, for example "E:\" for "E:\clips". If that
                // drive is missing, the default folder is used, while a missing folder on a drive
                // that exists is kept. A relative path has an empty root, so it also falls back.
                string drive = Path.GetPathRoot(eventDefinition.LiveViewRecordDirectory);
                if (string.IsNullOrWhiteSpace(drive) || !Directory.Exists(drive))
                {
                    eventDefinition.LiveViewRecordDirectory = defaultVideoDir;
                }
            }
            catch
            {
                // Any exception while checking the path also resets it to the default folder, so a
                // bad stored path never stops the repair.
                eventDefinition.LiveViewRecordDirectory = defaultVideoDir;
            }
        }

        // Both offsets must be 0 for the position to count as unset. A position with X 0 and a
        // nonzero Y is kept. A reset indicator goes to 892, -406.
        if (eventDefinition.LiveViewRecOffsetX == 0 && eventDefinition.LiveViewRecOffsetY == 0)
        {
            eventDefinition.LiveViewRecOffsetX = 892;
            eventDefinition.LiveViewRecOffsetY = -406;
        }
        if (eventDefinition.LiveViewRecSize <= 0)
        {
            eventDefinition.LiveViewRecSize = 20;
        }

        // Same rule for the close button: at 0, 0 it moves to the same X as the recording
        // indicator, 892, and to Y -472, which is 66 units above the indicator's -406.
        if (eventDefinition.BoothCloseButtonOffsetX == 0 && eventDefinition.BoothCloseButtonOffsetY == 0)
        {
            eventDefinition.BoothCloseButtonOffsetX = 892;
            eventDefinition.BoothCloseButtonOffsetY = -472;
        }
        if (eventDefinition.BoothCloseButtonSize <= 0)
        {
            eventDefinition.BoothCloseButtonSize = 68;
        }

        // The subtitle font and the call-to-action font, colours and size are filled only when
        // blank or 0 or less. The button defaults to 300 by 64.
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeSubtitleFontFamily))
        {
            eventDefinition.WelcomeSubtitleFontFamily = "Montserrat";
        }
        if (eventDefinition.WelcomeCtaFontSize <= 0)
        {
            eventDefinition.WelcomeCtaFontSize = 24;
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeCtaColor))
        {
            eventDefinition.WelcomeCtaColor = "#FFFFFF";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeCtaBgColor))
        {
            eventDefinition.WelcomeCtaBgColor = "#7C3AED";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.WelcomeCtaFontFamily))
        {
            eventDefinition.WelcomeCtaFontFamily = "Montserrat";
        }
        if (eventDefinition.WelcomeCtaWidth <= 0)
        {
            eventDefinition.WelcomeCtaWidth = 300;
        }
        if (eventDefinition.WelcomeCtaHeight <= 0)
        {
            eventDefinition.WelcomeCtaHeight = 64;
        }

        // A blank status comes from the date part of EventDate, so the time of day is ignored:
        // before today gives "Đã hoàn thành" (done), today or later gives "Sắp diễn ra"
        // (upcoming). Example: a blank status dated yesterday becomes done. Two other status words
        // are mapped onto these same two values, and any other status is kept.
        if (string.IsNullOrWhiteSpace(eventDefinition.Status))
        {
            eventDefinition.Status = eventDefinition.EventDate.Date < DateTime.Today ? "Đã hoàn thành" : "Sắp diễn ra";
        }
        else if (eventDefinition.Status.Equals("Sắp tới", StringComparison.OrdinalIgnoreCase))
        {
            eventDefinition.Status = "Sắp diễn ra";
        }
        else if (eventDefinition.Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase))
        {
            eventDefinition.Status = "Đã hoàn thành";
        }

        // Device model names are plain display strings, filled only when blank. This code does not
        // look at any connected hardware.
        if (string.IsNullOrWhiteSpace(eventDefinition.CameraModel))
        {
            eventDefinition.CameraModel = "Sony A7c";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.Printer1Model))
        {
            eventDefinition.Printer1Model = "DNP RX1HS";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.Printer2Model))
        {
            eventDefinition.Printer2Model = "Epson L8050 EcoTank";
        }

        // Booking times are stored as text and filled only when blank, giving a 10:00 to 12:00
        // window. A time string that is already set is kept unchanged, and
        // IsBookingTimeLimitEnabled is not touched.
        if (string.IsNullOrWhiteSpace(eventDefinition.BookingStartTime))
        {
            eventDefinition.BookingStartTime = "10:00";
        }
        if (string.IsNullOrWhiteSpace(eventDefinition.BookingEndTime))
        {
            eventDefinition.BookingEndTime = "12:00";
        }
    }
}
