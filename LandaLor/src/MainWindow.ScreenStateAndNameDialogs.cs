/*
 * Supplies the main window's bindable state for the kiosk and two name-entry dialogs built
 * entirely in code. Settable properties pass every change through SetProperty, while the remaining
 * properties are read-only getters that recompute on each read from _activeScreen, SelectedEvent,
 * SelectedTemplate, SelectedTemplateCard and SelectedBoothTheme. Each dialog is modal and hands
 * its values back through out parameters. Those values are taken from the dialog's controls only
 * when the user confirms with a non-blank name. SaveEventAsTemplate_Click sends the save dialog's
 * answers to _eventTemplateRepository and then reloads the template list. IsWeddingEvent decides
 * which family of welcome-screen labels the editor shows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Printing;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using System.Runtime.Versioning;
using Windows.Graphics.Printing;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Template category chosen in the selection screen, kept in _selectedTemplateCategory.
    /// </summary>
    public string SelectedTemplateCategory
    {
        get => _selectedTemplateCategory;
        set => SetProperty(ref _selectedTemplateCategory, value);
    }
    private bool _isCreateEventModalOpen;
    /// <summary>
    /// Drives whether the create-event form is shown; setting it runs through SetProperty like the
    /// other form fields.
    /// </summary>
    public bool IsCreateEventModalOpen
    {
        get => _isCreateEventModalOpen;
        set => SetProperty(ref _isCreateEventModalOpen, value);
    }

    /// <summary>
    /// The NewEvent* properties below hold the create-event form's inputs in their own backing
    /// fields, each written through SetProperty.
    /// </summary>
    public string NewEventName
    {
        get => _newEventName;
        set => SetProperty(ref _newEventName, value);
    }

    public DateTime NewEventDate
    {
        get => _newEventDate;
        set => SetProperty(ref _newEventDate, value);
    }

    public string NewEventTime
    {
        get => _newEventTime;
        set => SetProperty(ref _newEventTime, value);
    }

    public string NewEventLocation
    {
        get => _newEventLocation;
        set => SetProperty(ref _newEventLocation, value);
    }

    public string NewEventCustomerName
    {
        get => _newEventCustomerName;
        set => SetProperty(ref _newEventCustomerName, value);
    }

    public string NewEventCustomerPhone
    {
        get => _newEventCustomerPhone;
        set => SetProperty(ref _newEventCustomerPhone, value);
    }

    public string NewEventKind
    {
        get => _newEventKind;
        set => SetProperty(ref _newEventKind, value);
    }

    /// <summary>
    /// Each screen's visibility compares _activeScreen with its own key, so a screen is Visible
    /// only while its key is active. Collapsed rather than Hidden means inactive screens take no
    /// layout space. These getters only change for bindings when a change notification for them is
    /// raised.
    /// </summary>
    public Visibility EventMenuVisibility => _activeScreen == EventMenuScreenKey ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EventAdminVisibility => _activeScreen == EventAdminScreenKey ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WelcomeScreenVisibility => _activeScreen == WelcomeScreenKey ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TemplateSelectionVisibility => _activeScreen == TemplateSelectionScreenKey ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BoothScreenVisibility => _activeScreen == BoothScreenKey ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PhotoLayoutEditorVisibility => _activeScreen == PhotoLayoutEditorScreenKey ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Builds and shows a modal save-as-template dialog and returns true only when Save is clicked
    /// with a non-blank name. Cancel and closing the window both return false. The out values are
    /// then left at their defaults: defaultName, an empty description and no media.
    /// </summary>
    private bool PromptForSaveTemplate(string defaultName, out string templateName, out string description, out bool includeMedia)
    {
        // Assigned up front so every out parameter is definitely set on the cancel path.
        templateName = defaultName;
        description = "";
        includeMedia = false;

        // Owner plus CenterOwner centres the dialog over the main window, and Topmost keeps it
        // above the kiosk screen.
        var dialog = new Window
        {
            Owner = this,
            Title = "Lưu sự kiện thành mẫu",
            Width = 500,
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
            Text = "LƯU SỰ KIỆN THÀNH MẪU",
            Foreground = Brushes.White,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 14)
        });

        panel.Children.Add(new TextBlock { Text = "Tên sự kiện mẫu:", Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        var txtName = new TextBox
        {
            Text = defaultName,
            MinHeight = 38,
            FontSize = 15,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(txtName);

        panel.Children.Add(new TextBlock { Text = "Mô tả tóm tắt (tùy chọn):", Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        // The description is prefilled with the source name and today's date in day/month/year
        // form; the user may edit or clear it.
        var txtDesc = new TextBox
        {
            Text = $"Tạo từ sự kiện '{defaultName}' lúc {DateTime.Now:dd/MM/yyyy}",
            MinHeight = 38,
            FontSize = 14,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 14)
        };
        panel.Children.Add(txtDesc);

        var chkMedia = new CheckBox
        {
            Content = "Lưu cả khung ảnh (Frame) và video/ảnh nền của sự kiện",
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            IsChecked = false,
            Margin = new Thickness(0, 0, 0, 6)
        };
        panel.Children.Add(chkMedia);

        panel.Children.Add(new TextBlock { Text = "Nếu không chọn, mẫu chỉ lưu cấu hình các thông số chính (chụp, đếm ngược, làm đẹp, chia sẻ, in ấn) và bỏ trống frame, video nền.", Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0, 0, 18) });

        // Three columns: two equal star-sized button columns with a fixed 12-pixel gap between
        // them in column 1.
        var actionGrid = new Grid();
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var btnCancel = new Button
        {
            Content = "Hủy bỏ",
            MinHeight = 40,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        // A false DialogResult makes ShowDialog below report cancellation.
        btnCancel.Click += (s, e) => { dialog.DialogResult = false; dialog.Close(); };
        Grid.SetColumn(btnCancel, 0);
        actionGrid.Children.Add(btnCancel);

        var btnSave = new Button
        {
            Content = "Lưu mẫu sự kiện",
            MinHeight = 40,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        btnSave.Click += (s, e) =>
        {
            // A blank or whitespace-only name keeps the dialog open with a warning, so a confirmed
            // result always carries non-empty text after trimming.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Vui lòng nhập tên sự kiện mẫu.", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            dialog.DialogResult = true;
            dialog.Close();
        };
        Grid.SetColumn(btnSave, 2);
        actionGrid.Children.Add(btnSave);

        panel.Children.Add(actionGrid);

        dialog.Content = panel;

        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // a cancel.
        if (dialog.ShowDialog() == true)
        {
            // Values are read from the controls only after the dialog has closed with a
            // confirmation; surrounding spaces are trimmed, so "  Wedding A  " becomes "Wedding
            // A".
            templateName = txtName.Text.Trim();
            description = txtDesc.Text.Trim();
            // IsChecked is a nullable bool; only an explicit true enables media.
            includeMedia = chkMedia.IsChecked == true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same dialog pattern as PromptForSaveTemplate, but without a description box: it returns true
    /// with the trimmed new name and the media choice, or false with defaultName and no media.
    /// </summary>
    private bool PromptForDuplicateEvent(string defaultName, out string newEventName, out bool includeMedia)
    {
        // Defaults that keep the out parameters assigned when the user cancels.
        newEventName = defaultName;
        includeMedia = false;

        var dialog = new Window
        {
            Owner = this,
            Title = "Nhân đôi sự kiện",
            Width = 480,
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
            Text = "NHÂN ĐÔI SỰ KIỆN",
            Foreground = Brushes.White,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 14)
        });

        panel.Children.Add(new TextBlock { Text = "Tên sự kiện mới:", Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        var txtName = new TextBox
        {
            Text = defaultName,
            MinHeight = 38,
            FontSize = 15,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 14)
        };
        panel.Children.Add(txtName);

        // Unchecked by default, so a duplicate copies settings only unless the user asks for frame
        // and background media as well.
        var chkMedia = new CheckBox
        {
            Content = "Lưu cả khung ảnh (Frame) và video/ảnh nền của sự kiện",
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            IsChecked = false,
            Margin = new Thickness(0, 0, 0, 6)
        };
        panel.Children.Add(chkMedia);

        panel.Children.Add(new TextBlock { Text = "Nếu không chọn, sự kiện mới chỉ sao chép các thông số cài đặt chính (chụp, đếm ngược, in ấn, bố cục) và bỏ trống frame, video nền.", Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0, 0, 18) });

        var actionGrid = new Grid();
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var btnCancel = new Button
        {
            Content = "Hủy bỏ",
            MinHeight = 40,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        btnCancel.Click += (s, e) => { dialog.DialogResult = false; dialog.Close(); };
        Grid.SetColumn(btnCancel, 0);
        actionGrid.Children.Add(btnCancel);

        var btnConfirm = new Button
        {
            Content = "Tạo bản sao",
            MinHeight = 40,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        btnConfirm.Click += (s, e) =>
        {
            // Rejects an empty name and leaves the dialog open, matching the save-template
            // dialog's rule.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Vui lòng nhập tên sự kiện.", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            dialog.DialogResult = true;
            dialog.Close();
        };
        Grid.SetColumn(btnConfirm, 2);
        actionGrid.Children.Add(btnConfirm);

        panel.Children.Add(actionGrid);
        dialog.Content = panel;

        // As in the save dialog, a window closed from the title bar returns null here and counts
        // as a cancel.
        if (dialog.ShowDialog() == true)
        {
            newEventName = txtName.Text.Trim();
            includeMedia = chkMedia.IsChecked == true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Saves the selected event as a reusable template. It asks for name, description and media
    /// choice, passes them to the repository, then refreshes the template list. Any exception from
    /// the save or the refresh is shown as an error message instead of propagating.
    /// </summary>
    private void SaveEventAsTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected event there is nothing to copy, so the handler informs the user and
        // stops before opening the dialog.
        if (SelectedEvent == null)
        {
            MessageBox.Show("Vui lòng chọn hoặc mở một sự kiện trước.", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested template name is the event name with a Vietnamese "Template" prefix.
        var defaultName = "Mẫu " + SelectedEvent.Name;
        if (PromptForSaveTemplate(defaultName, out var templateName, out var description, out var includeMedia))
        {
            try
            {
                // The refresh on the next line runs only when the save returns without throwing,
                // so a failed save leaves the current list untouched.
                var template = _eventTemplateRepository.SaveCustomTemplate(SelectedEvent, templateName, description, includeMedia);
                LoadEventTemplates();
                // The confirmation reports the CleanName of the returned template rather than the
                // text typed into the dialog.
                MessageBox.Show($"Đã lưu thành công sự kiện mẫu '{template.CleanName}'!\nBạn có thể chọn mẫu này bất cứ lúc nào khi tạo sự kiện mới trên phần mềm hoặc web.", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi khi lưu sự kiện mẫu: {ex.Message}", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
    /// <summary>
    /// Hidden rather than Collapsed keeps the Continue button's layout space reserved until a
    /// template card is picked.
    /// </summary>
    public Visibility ContinueButtonVisibility => SelectedTemplateCard is null ? Visibility.Hidden : Visibility.Visible;
    public bool CanContinueFromTemplateSelection => SelectedTemplateCard is not null;
    /// <summary>
    /// Counts captured photos against required plus extra shots. For example, 2 photos with
    /// RequiredPhotos 4 and ExtraShots 1 reads "2/5 tấm".
    /// </summary>
    public string CaptureProgress => SelectedTemplate is null ? "Chưa chọn khung" : $"{Photos.Count}/{SelectedTemplate.RequiredPhotos + SelectedTemplate.ExtraShots} tấm";
    /// <summary>
    /// Falls back to a placeholder message while there is no current session or it has no QR
    /// payload.
    /// </summary>
    public string SessionUrl => _currentSession?.QrPayload ?? "Chưa có link lượt chụp.";
    public string TemplateSelectionHint => SelectedTemplateCard is null ? "Chạm vào một khung để chọn." : "Đã chọn " + SelectedTemplateCard.Name + ". Bấm Bắt đầu chụp để vào lượt chụp.";
    /// <summary>
    /// Combines event name, active layout count, photo count and print count, or shows guidance
    /// when no event is selected.
    /// </summary>
    public string SelectedEventOverview => SelectedEvent is null ? "Chưa có sự kiện nào được chọn. Tạo sự kiện mới hoặc chọn sự kiện cũ." : $"{SelectedEvent.Name} - {ActiveTemplateCards.Count} layout - {SelectedEvent.PhotoCount} ảnh - {SelectedEvent.PrintCount} lệnh in";
    /// <summary>
    /// Without a selected event this points at AppPaths.UserRoot.
    /// </summary>
    public string SelectedEventDataDirectory => SelectedEvent?.DataDirectory ?? AppPaths.UserRoot;
    /// <summary>
    /// The folder the selected event's data goes to on this machine: its stored folder if that
    /// exists here, else the one rebuilt from its id and name.
    /// </summary>
    public string EventEffectiveDataDirectory => SelectedEvent is null ? AppPaths.UserRoot : AppPaths.ResolveEventDataDirectory(SelectedEvent.DataDirectory, SelectedEvent.Id, SelectedEvent.Name);
    /// <summary>
    /// The selected event's status, one of EventStatusOptions; choosing another one goes through
    /// ChangeEventStatusAsync, which saves it and pushes the event to the cloud.
    /// </summary>
    public string? SelectedEventStatusSelection
    {
        get => SelectedEvent?.Status;
        set { if (SelectedEvent != null && !string.IsNullOrWhiteSpace(value) && value != SelectedEvent.Status) _ = ChangeEventStatusAsync(SelectedEvent, value, true); }
    }
    /// <summary>
    /// The label of the button that ends a running or upcoming event, or reopens a finished one.
    /// </summary>
    public string EventStatusActionButtonText => SelectedEvent?.IsFinished == true ? "Mở lại sự kiện" : "Kết thúc sự kiện";
    /// <summary>
    /// A WelcomeMediaPath equal to "none", in any letter case, means the media was deliberately
    /// removed and gets its own label. Otherwise the event's label is shown, with a "not chosen"
    /// fallback.
    /// </summary>
    public string SelectedEventWelcomeMediaLabel => string.Equals(SelectedEvent?.WelcomeMediaPath, "none", StringComparison.OrdinalIgnoreCase) ? "Đã xóa / Không dùng video & ảnh nền" : SelectedEvent?.WelcomeMediaLabel ?? "Chưa chọn media";
    /// <summary>
    /// Each welcome text below uses the event's value unless it is null, empty or whitespace, in
    /// which case a fixed default is shown.
    /// </summary>
    public string WelcomeBrideDisplayName => !string.IsNullOrWhiteSpace(SelectedEvent?.WelcomeBrideName) ? SelectedEvent.WelcomeBrideName : "Cô Dâu";
    public string WelcomeAmpDisplayText => !string.IsNullOrWhiteSpace(SelectedEvent?.WelcomeAmpText) ? SelectedEvent.WelcomeAmpText : "&";
    public string WelcomeGroomDisplayName => !string.IsNullOrWhiteSpace(SelectedEvent?.WelcomeGroomName) ? SelectedEvent.WelcomeGroomName : "Chú Rể";
    public string WelcomeDateDisplayText => !string.IsNullOrWhiteSpace(SelectedEvent?.WelcomeDateText) ? SelectedEvent.WelcomeDateText : "25.12.2026";
    public string WelcomeTitleText => !string.IsNullOrWhiteSpace(SelectedEvent?.WelcomeTitle) ? SelectedEvent.WelcomeTitle : "LANDALOR";
    public string WelcomeSubtitleText => !string.IsNullOrWhiteSpace(SelectedEvent?.WelcomeSubtitle) ? SelectedEvent.WelcomeSubtitle : "Chụp ảnh - in ngay - nhận ảnh bằng QR";
    public string WelcomeCtaText => !string.IsNullOrWhiteSpace(SelectedEvent?.WelcomeCtaText) ? SelectedEvent.WelcomeCtaText : "CHẠM ĐỂ BẮT ĐẦU";
    public string WelcomeThemeSummary => SelectedBoothTheme is null ? "Chưa chọn theme màn khách." : SelectedBoothTheme.Name + " - " + SelectedBoothTheme.Description;
    /// <summary>
    /// Without a theme, fixed fallback colours are used, and a new brush is created on every read.
    /// </summary>
    public Brush WelcomeThemeAccentBrush => SelectedBoothTheme?.AccentBrush ?? new SolidColorBrush(Color.FromRgb(255, 224, 138));
    public Brush WelcomeThemeSecondaryBrush => SelectedBoothTheme?.SecondaryBrush ?? new SolidColorBrush(Color.FromRgb(143, 230, 220));

    /// <summary>
    /// Exposes the same collection instance each time; InitializeAvailableFonts refills it in place
    /// so existing bindings see the changes.
    /// </summary>
    public ObservableCollection<string> WelcomeAvailableFonts => _welcomeAvailableFonts;

    /// <summary>
    /// Reloads the font list. It invalidates the catalog cache, replaces the collection's contents,
    /// raises change notifications for every resolved welcome-text font, and finally rebuilds the
    /// filtered font list. Clearing before adding keeps a repeat call from duplicating entries.
    /// </summary>
    public void InitializeAvailableFonts()
    {
        // Done first so the names read on the next line come from a fresh catalog lookup rather
        // than cached results.
        AppFontCatalog.InvalidateCache(false);
        _welcomeAvailableFonts.Clear();
        var displayFonts = AppFontCatalog.GetAllFontNames(true, false);
        foreach (var fontDisplayName in displayFonts)
        {
            _welcomeAvailableFonts.Add(fontDisplayName);
        }

        // Notify bindings about the updated fonts sources
        OnPropertyChanged(nameof(WelcomeTitleFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeSubtitleFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeCtaFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeBrideFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeAmpFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeGroomFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeDateFontFamilyResolved));
        // Runs after the collection is fully repopulated, so the rebuild works from the new font
        // names.
        RebuildWelcomeFilteredFonts();
    }
    public FontFamily ResolveFontFamily(string fontName) => AppFontCatalog.ResolveFontFamily(fontName);
    /// <summary>
    /// Maps a weight name to a WPF FontWeight after trimming and lower-casing, accepting English
    /// words, Vietnamese words or numeric strings. For example, " Bold " becomes "bold" and maps to
    /// Bold. Null, blank or unlisted values such as "600" give Normal.
    /// </summary>
    public FontWeight ResolveFontWeight(string weight)
    {
        if (string.IsNullOrWhiteSpace(weight)) return FontWeights.Normal;
        return weight.Trim().ToLowerInvariant() switch
        {
            "light" or "300" or "mảnh" => FontWeights.Light,
            "500" or "vừa" or "medium" => FontWeights.Medium,
            "700" or "đậm" or "bold" => FontWeights.Bold,
            "black" or "800" or "900" or "extrabold" or "siêu đậm" => FontWeights.ExtraBold,
            _ => FontWeights.Normal,
        };
    }
    /// <summary>
    /// True when no event is selected or its EventKind is blank. Otherwise it is true only if the
    /// kind contains "cưới" or "wedding" in any case, so "Tiệc Cưới" counts as a wedding and a
    /// birthday kind does not.
    /// </summary>
    public bool IsWeddingEvent
    {
        get
        {
            var kind = SelectedEvent?.EventKind;
            if (string.IsNullOrWhiteSpace(kind)) return true; // default wedding
            return kind.IndexOf("cưới", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   kind.IndexOf("wedding", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Tab labels switch between bride, groom and wedding-date wording and generic title and
    /// subtitle wording, following IsWeddingEvent.
    /// </summary>
    public string WelcomeBrideTabLabel => IsWeddingEvent ? "Cô dâu" : "Tiêu đề 1";
    public string WelcomeAmpTabLabel => IsWeddingEvent ? "& Ký tự &" : "Phụ đề 1";
    public string WelcomeGroomTabLabel => IsWeddingEvent ? "Chú rể" : "Tiêu đề 2";
    public string WelcomeDateTabLabel => IsWeddingEvent ? "Ngày cưới" : "Ngày tổ chức";
    public string WelcomeSubtitleTabLabel => IsWeddingEvent ? "Lời dẫn" : "Lời dẫn / Thông điệp";
    public string WelcomeTitleTabLabel => IsWeddingEvent ? "Tiêu đề" : "Tiêu đề / Đơn vị";

    /// <summary>
    /// Inspector titles and input labels follow the same IsWeddingEvent switch as the tab labels,
    /// so both stay consistent for one event.
    /// </summary>
    public string WelcomeBrideInspectorTitle => IsWeddingEvent ? "Tên Cô Dâu" : "Tiêu đề 1";
    public string WelcomeBrideInputLabel => IsWeddingEvent ? "Tên Cô Dâu:" : "Nội dung Tiêu đề 1:";
    public string WelcomeAmpInspectorTitle => IsWeddingEvent ? "& Ký tự &" : "Phụ đề 1";
    public string WelcomeAmpInputLabel => IsWeddingEvent ? "Ký tự nối (& hoặc và):" : "Nội dung Phụ đề 1:";
    public string WelcomeGroomInspectorTitle => IsWeddingEvent ? "Tên Chú Rể" : "Tiêu đề 2";
}
