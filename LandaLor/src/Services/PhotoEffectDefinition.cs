/*
 * Holds one entry of the effect library as a bindable model: stored fields for identity, effect
 * file, kind, intensity, cloud-sync state, account default and kiosk visibility, plus look
 * settings and an optional XMP profile. Each stored property that drives the cards uses the base
 * class's SetProperty and, when that reports a change, raises notices for the read-only display
 * members computed from it. Bound badges, buttons and tooltips therefore refresh without keeping
 * any state of their own. Display members mostly carry JsonIgnore, so System.Text.Json saves the
 * settings without the card presentation. Read-only members without it, such as IsXmp and the Kind
 * badges, are written out but skipped on read because they have no setter. The entry whose Id is
 * exactly "normal" can be neither removed nor offered a hide toggle.
 */
using System;
using System.Text.Json;
using System.Windows.Media;

namespace LandaLor.Services
{
    /// <summary>
    /// v10.15: Photobooth cho thu ngân cấu hình sẵn hiệu ứng xử lý màu (LUT)
    /// cho ảnh ghép — khách không tự chọn nữa. Mỗi effect là 1 entry trong
    /// library.
    /// </summary>
    public sealed class PhotoEffectDefinition : Models.NotifyBase
    {
        /// <summary>
        /// New entries get a fresh GUID in "N" format, which is 32 hex digits with no hyphens. When
        /// an entry is deserialized, the stored id replaces this value through the setter.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("N");
        public string Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        private string _name = "";
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private string _description = "";
        public string Description
        {
            get => _description;
            set
            {
                // SubtitleText falls back to Description, so it is re-announced whenever
                // Description really changes. When SetProperty returns false because the value is
                // the same, no extra notice is sent.
                if (SetProperty(ref _description, value))
                    OnPropertyChanged(nameof(SubtitleText));
            }
        }

        // .cube file path (cho LUT effect). "" cho normal.
        private string _effectFilePath = "";
        public string EffectFilePath
        {
            get => _effectFilePath;
            set => SetProperty(ref _effectFilePath, value);
        }

        // Loại hiệu ứng: "BuiltIn" (mặc định), "Custom" hoặc "Xmp".
        private string _kind = "BuiltIn";
        public string Kind
        {
            get => _kind;
            set
            {
                // Kind feeds six derived members, and each must be re-raised here or bound cards
                // keep the old badge, subtitle and action row. The comparisons on Kind are exact
                // and case-sensitive, so "xmp" counts as neither Xmp nor Custom and gets the
                // built-in badge.
                if (SetProperty(ref _kind, value))
                {
                    OnPropertyChanged(nameof(IsXmp));
                    OnPropertyChanged(nameof(XmpActionsVisibility));
                    OnPropertyChanged(nameof(KindBadgeText));
                    OnPropertyChanged(nameof(KindBadgeBackground));
                    OnPropertyChanged(nameof(KindBadgeForeground));
                    OnPropertyChanged(nameof(SubtitleText));
                }
            }
        }

        /// <summary>v14.74: Cường độ hiệu ứng mặc định 0-100.</summary>
        private int _defaultIntensity = 100;
        public int DefaultIntensity
        {
            get => _defaultIntensity;
            // The value is clamped before it is compared: setting 150 stores 100 and setting -5
            // stores 0. If the field already holds 100, setting 150 counts as no change and raises
            // nothing.
            set
            {
                if (SetProperty(ref _defaultIntensity, Math.Clamp(value, 0, 100)))
                {
                    OnPropertyChanged(nameof(SubtitleText));
                    OnPropertyChanged(nameof(DefaultTooltip));
                }
            }
        }

        /// <summary>
        /// Only an Id of exactly "normal" is protected; every other id makes the entry removable.
        /// The value is computed on each read.
        /// </summary>
        public bool IsRemovable => Id != "normal";

        /// <summary>Kind == "Xmp".</summary>
        public bool IsXmp => Kind == "Xmp";

        /// <summary>
        /// v11.7: Hiệu ứng có thể ẩn/hiện trên màn hình chụp của khách.
        /// Mặc định "normal" KHÔNG cho ẩn — chụp ảnh gốc luôn là option cuối
        /// cùng. Mọi entry khác đều ẩn được.
        /// </summary>
        public bool CanHideOnKiosk => Id != "normal";

        // ============================================================
        // v14.187: Các field phục vụ Library + Sync Cloud: ID preset,
        // SHA-256 của file, fileId trên Drive, hiệu ứng mặc định của tài
        // khoản và bật/tắt hiển thị trên máy khách (mặc định luôn hiện).
        // ============================================================

        /// <summary>v14.187: ID preset cloud.</summary>
        private string _cloudPresetId = "";
        public string CloudPresetId
        {
            get => _cloudPresetId;
            // Null is coerced to an empty string here and in Sha256, DriveFileId and
            // FeatureSummary, so readers can test for emptiness without null checks. Id, Name and
            // Description get no such coercion.
            set => SetProperty(ref _cloudPresetId, value ?? "");
        }

        /// <summary>v14.187: Mã băm SHA-256 của file hiệu ứng.</summary>
        private string _sha256 = "";
        public string Sha256
        {
            get => _sha256;
            // The hash is stored as given; nothing in this class computes it or checks it against
            // EffectFilePath.
            set => SetProperty(ref _sha256, value ?? "");
        }

        /// <summary>v14.187: Google Drive fileId sau Sync Cloud.</summary>
        private string _driveFileId = "";
        public string DriveFileId
        {
            get => _driveFileId;
            set
            {
                // Assigning an id leaves IsSyncedToCloud as it is, because the two values are set
                // independently.
                if (SetProperty(ref _driveFileId, value ?? ""))
                {
                    OnPropertyChanged(nameof(CloudBadgeText));
                    OnPropertyChanged(nameof(CloudTooltip));
                }
            }
        }

        /// <summary>v14.187: Đã sync lên cloud chưa — drive toggle button.</summary>
        private bool _isSyncedToCloud;
        public bool IsSyncedToCloud
        {
            get => _isSyncedToCloud;
            set
            {
                // Seven card members depend on this flag. The check mark and the upload arrow use
                // opposite Visibility values, so exactly one of them is visible at any time.
                if (SetProperty(ref _isSyncedToCloud, value))
                {
                    OnPropertyChanged(nameof(CloudBadgeVisibility));
                    OnPropertyChanged(nameof(CloudButtonBrush));
                    OnPropertyChanged(nameof(CloudButtonBackground));
                    OnPropertyChanged(nameof(CloudButtonBorderBrush));
                    OnPropertyChanged(nameof(CloudSyncedCheckVisibility));
                    OnPropertyChanged(nameof(CloudUploadArrowVisibility));
                    OnPropertyChanged(nameof(CloudTooltip));
                }
            }
        }

        /// <summary>
        /// v14.187: Hiệu ứng được cấu hình sẵn — tự động áp khi nhấn
        /// "Hoàn thành".
        /// </summary>
        private bool _isAccountDefault;
        public bool IsAccountDefault
        {
            get => _isAccountDefault;
            set
            {
                // Setting this to true changes no other entry. The one-default rule stated in
                // DefaultTooltip is not enforced by this class.
                if (SetProperty(ref _isAccountDefault, value))
                {
                    OnPropertyChanged(nameof(DefaultBadgeVisibility));
                    OnPropertyChanged(nameof(DefaultStarBrush));
                    OnPropertyChanged(nameof(DefaultStarFill));
                    OnPropertyChanged(nameof(DefaultButtonBackground));
                    OnPropertyChanged(nameof(DefaultButtonBorderBrush));
                    OnPropertyChanged(nameof(DefaultTooltip));
                }
            }
        }

        /// <summary>
        /// v14.187: true (mặc định) — hiển thị hiệu ứng cho khách chọn trên
        /// thiết bị chụp. false — ẩn khỏi màn hình khách.
        /// </summary>
        private bool _showOnKiosk = true;
        public bool ShowOnKiosk
        {
            get => _showOnKiosk;
            set
            {
                // The field starts as true, so entries loaded from data that lacks this property
                // stay visible to guests. This setter accepts false for any Id; CanHideOnKiosk
                // only decides whether the toggle is shown.
                if (SetProperty(ref _showOnKiosk, value))
                {
                    OnPropertyChanged(nameof(KioskEyeOpacity));
                    OnPropertyChanged(nameof(KioskEyeBrush));
                    OnPropertyChanged(nameof(KioskVisibilityShortLabel));
                    OnPropertyChanged(nameof(KioskEyeOffSlashVisibility));
                    OnPropertyChanged(nameof(KioskButtonBackground));
                    OnPropertyChanged(nameof(KioskButtonBorderBrush));
                    OnPropertyChanged(nameof(KioskVisibilityTooltip));
                }
            }
        }

        /// <summary>v14.187: Thứ tự hiển thị trong Library/picker.</summary>
        private int _sortOrder = 0;
        /// <summary>
        /// The value is only stored here; nothing in this class sorts by it.
        /// </summary>
        public int SortOrder
        {
            get => _sortOrder;
            set => SetProperty(ref _sortOrder, value);
        }

        /// <summary>
        /// v14.187: Tóm tắt đặc trưng XMP dùng trên palette UI, vd
        /// "Teal+Cam (Cool+Warm)" — chỉ hiển thị cho Kind=Xmp.
        /// </summary>
        private string _featureSummary = "";
        public string FeatureSummary
        {
            get => _featureSummary;
            set
            {
                // The subtitle uses the summary when Kind is "Xmp", so it is re-raised here. A
                // null summary is stored as empty, which makes SubtitleText fall back to
                // Description.
                if (SetProperty(ref _featureSummary, value ?? ""))
                    OnPropertyChanged(nameof(SubtitleText));
            }
        }

        /// <summary>v14.187: Thời điểm cập nhật (UTC).</summary>
        private long _updatedAtUtc;
        public long UpdatedAtUtc
        {
            get => _updatedAtUtc;
            set => SetProperty(ref _updatedAtUtc, value);
        }

        /// <summary>
        /// These look settings and BaseAlgorithm are plain auto-properties. They are serialized but
        /// raise no change notice, so bound views see a new value only when they read it again.
        /// </summary>
        public double Brightness { get; set; }
        public double Contrast { get; set; }
        public double Saturation { get; set; }
        public double Temperature { get; set; }
        public double Tint { get; set; }

        public string BaseAlgorithm { get; set; } = "normal";

        /// <summary>
        /// Nothing here requires a profile to be set when Kind is "Xmp", so readers must allow for
        /// null.
        /// </summary>
        public Services.Xmp.XmpProfile? XmpProfile { get; set; }

        /// <summary>
        /// The thumbnail is a runtime image kept out of JSON, so it is null after every load until
        /// something assigns it again.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        private System.Windows.Media.ImageSource? _swatchThumbnail;
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Media.ImageSource? SwatchThumbnail
        {
            get => _swatchThumbnail;
            set => SetProperty(ref _swatchThumbnail, value);
        }

        /// <summary>
        /// v14.187: Dòng phụ mô tả hiệu ứng trong cards Library/Palette,
        /// vd "Teal+Cam (Cool+Warm) · 67%". Fallback về Description thường.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string SubtitleText
        {
            get
            {
                // With Kind "Custom", Description is returned whatever the summary holds. With
                // Kind "Xmp" and a summary of only spaces, Description is also returned. Only an
                // Xmp entry with a non-blank summary gets the summary and intensity joined.
                if (!IsXmp
                    || string.IsNullOrWhiteSpace(FeatureSummary))
                    return Description;

                return $"{FeatureSummary} · {DefaultIntensity}%";
            }
        }

        /// <summary>v14.187: Chứa toggle cloud + ngôi sao default + con mắt kiosk — chỉ XMP.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Visibility XmpActionsVisibility
            => IsXmp
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

        /// <summary>v14.187: Badge đám mây trên card — chỉ khi <c>IsSyncedToCloud</c>.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Visibility CloudBadgeVisibility
            => IsSyncedToCloud
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

        /// <summary>v14.187: Badge "Mặc định" trên card — chỉ khi <c>IsAccountDefault</c>.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Visibility DefaultBadgeVisibility
            => IsAccountDefault
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// v14.187: Nút ẩn/hiện trên màn hình khách — chỉ khi
        /// <c>CanHideOnKiosk</c>. <c>normal</c> không có hide-option.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Visibility KioskToggleVisibility
            => CanHideOnKiosk
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

        /// <summary>v14.187: Text badge đám mây.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string CloudBadgeText => "Cloud";

        /// <summary>v14.187: Cloud button brush — slate (chưa sync) hoặc green (đã sync).</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string CloudButtonBrush => IsSyncedToCloud ? "#15803D" : "#475569";

        /// <summary>
        /// The colors here and below are hex strings, each chosen by a single flag. Every such
        /// member is re-raised by the setter of its flag, so a new one needs a matching
        /// OnPropertyChanged there.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string CloudButtonBackground => IsSyncedToCloud ? "#ECFDF5" : "#FFFFFF";

        [System.Text.Json.Serialization.JsonIgnore]
        public string CloudButtonBorderBrush => IsSyncedToCloud ? "#86EFAC" : "#E2E8F0";

        /// <summary>v14.193: Đã sync → hiện check ✓.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Visibility CloudSyncedCheckVisibility
            => IsSyncedToCloud ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>v14.193: Chưa sync → ↑ upload. Đã sync → ẩn.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Visibility CloudUploadArrowVisibility
            => IsSyncedToCloud ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        /// <summary>v14.187: Default star brush — slate (off) hoặc amber (on).</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DefaultStarBrush
            => IsAccountDefault ? "#D97706" : "#475569";

        /// <summary>v14.187: Default star fill — Transparent hoặc amber cho icon ★.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DefaultStarFill
            => IsAccountDefault ? "#F59E0B" : "Transparent";

        [System.Text.Json.Serialization.JsonIgnore]
        public string DefaultButtonBackground => IsAccountDefault ? "#FEF3C7" : "#FFFFFF";

        [System.Text.Json.Serialization.JsonIgnore]
        public string DefaultButtonBorderBrush => IsAccountDefault ? "#F59E0B" : "#E2E8F0";

        /// <summary>v14.187: Độ mờ con mắt kiosk-visibility — 0.78 nếu ẩn.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public double KioskEyeOpacity => ShowOnKiosk ? 1.0 : 0.78;

        /// <summary>
        /// The brush, short label, slash visibility and both button members all switch on
        /// ShowOnKiosk and are re-raised by its setter.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string KioskEyeBrush => ShowOnKiosk ? "#6D28D9" : "#64748B";

        [System.Text.Json.Serialization.JsonIgnore]
        public string KioskVisibilityShortLabel => ShowOnKiosk ? "Hiện" : "Ẩn";

        /// <summary>v14.193: Gạch ngang ở eyeball — chỉ hiện khi <c>ShowOnKiosk=false</c>.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Visibility KioskEyeOffSlashVisibility
            => ShowOnKiosk ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        [System.Text.Json.Serialization.JsonIgnore]
        public string KioskButtonBackground => ShowOnKiosk ? "#F5F3FF" : "#F8FAFC";

        [System.Text.Json.Serialization.JsonIgnore]
        public string KioskButtonBorderBrush => ShowOnKiosk ? "#C4B5FD" : "#E2E8F0";

        /// <summary>v14.193: Tooltips mô tả rõ hành động tiếp theo cho từng nút.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string CloudTooltip
            => IsSyncedToCloud
                ? "Đã lưu trên Cloud tài khoản (Nhấn để đồng bộ lại)"
                : "Đưa file .XMP này lên Cloud của tài khoản";

        /// <summary>
        /// DefaultIntensity is read each time the tooltip is computed, so it always shows the
        /// stored clamped value, for example 67%.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DefaultTooltip
            => IsAccountDefault
                ? $"Đang bật TỰ ĐỘNG áp dụng màu này (cường độ {DefaultIntensity}%) ngay sau khi làm đẹp xong — Nhấn để tắt (chỉ bật được 1 màu duy nhất)"
                : $"Bật tự động áp dụng màu này (cường độ {DefaultIntensity}%) ngay sau khi làm đẹp xong — chỉ chọn được 1 màu duy nhất";

        [System.Text.Json.Serialization.JsonIgnore]
        public string KioskVisibilityTooltip
            => ShowOnKiosk
                ? "Đang hiển thị cho khách chọn trên màn hình (Nhấn để ẩn)"
                : "Đang ẩn khỏi màn hình khách chọn (Nhấn để hiện lại)";

        // ============================================================
        // v14.187: Studio preset picker + badge Kind visualization.
        // Card hiển thị Name + badge chip "Có sẵn"/"Tùy chỉnh"/"XMP".
        // ============================================================

        /// <summary>
        /// v14.187: Card Studio preset đang được select — viền tím + nền lavender.
        /// </summary>
        private bool _isSelectedInStudio;
        /// <summary>
        /// Selection state for the Studio picker is kept out of saved data, so every loaded entry
        /// starts unselected. Setting one entry to true does not clear any other entry.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsSelectedInStudio
        {
            get => _isSelectedInStudio;
            set
            {
                if (SetProperty(ref _isSelectedInStudio, value))
                {
                    OnPropertyChanged(nameof(StudioCardBackground));
                    OnPropertyChanged(nameof(StudioCardBorderBrush));
                    OnPropertyChanged(nameof(StudioCardBorderThickness));
                }
            }
        }

        /// <summary>
        /// The three Studio card members read the field rather than the property, and only the
        /// IsSelectedInStudio setter re-raises them. A selected card gets a border of 1.5 instead
        /// of 1.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string StudioCardBackground => _isSelectedInStudio ? "#F5F3FF" : "#FFFFFF";

        [System.Text.Json.Serialization.JsonIgnore]
        public string StudioCardBorderBrush => _isSelectedInStudio ? "#7C3AED" : "#E6E8F0";

        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Thickness StudioCardBorderThickness
            => _isSelectedInStudio ? new System.Windows.Thickness(1.5) : new System.Windows.Thickness(1);

        /// <summary>v14.187: Text badge tier trên card — "Có sẵn"/"Tùy chỉnh"/"XMP".</summary>
        public string KindBadgeText => Kind switch
        {
            "Xmp" => "XMP",
            "Custom" => "Tùy chỉnh",
            _ => "Có sẵn"
        };

        /// <summary>v14.187: Background brush cho badge chip (pastel pink/green/blue).</summary>
        public string KindBadgeBackground => Kind switch
        {
            "Xmp" => "#FCE7F3",
            "Custom" => "#DCFCE7",
            _ => "#DBEAFE"
        };

        /// <summary>v14.187: Foreground brush cho badge text (deeper colors).</summary>
        public string KindBadgeForeground => Kind switch
        {
            "Xmp" => "#BE185D",
            "Custom" => "#15803D",
            _ => "#1D4ED8"
        };

        /// <summary>
        /// Returns Name, which WPF displays for an item that has no data template, for example in a
        /// plain list or combo box.
        /// </summary>
        public override string ToString() => Name;
    }
}
