/*
 * Builds the bound CustomFonts list from two folders, the account folder first and then the local
 * folder under the app's base directory, and lets the user add files to or delete files from the
 * local folder. LoadCustomFonts rebuilds the list through AppendFontsFromDirectory, which also
 * looks up each file's family name through WPF so the preview can render it. Both the picker and
 * drag-and-drop go through ImportFontFiles. After a successful import or delete, the catalog cache
 * is invalidated, the list is reloaded and then the callback runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Media;
using System.IO;


namespace LandaLor.Views
{
    public partial class FontManagerWindow : Window
    {
        /// <summary>
        /// Callback from the opener, run only after an import copied at least one file or a delete
        /// went through; null is allowed and skipped.
        /// </summary>
        private readonly Action? _onFontsChanged;

        public ObservableCollection<CustomFontItem> CustomFonts { get; } = new();

        public FontManagerWindow(Action? onFontsChanged)
        {
            InitializeComponent();
            _onFontsChanged = onFontsChanged;
            // The source is bound before loading, so entries added by LoadCustomFonts show up
            // through the observable collection's change notifications.
            CustomFontsItemsControl.ItemsSource = CustomFonts;
            LoadCustomFonts();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Any exception from DragMove is swallowed, so a stray press can never break the
                // window.
                try { DragMove(); } catch { }
            }
        }

        private void EmptyUploadCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The empty-state card behaves like the upload button, including the 20-font check.
            UploadFont_Click(sender, e);
        }

        private void Window_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // Only file drops are handled; a drop with no paths does nothing.
                var paths = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                if (paths != null && paths.Length > 0)
                {
                    ImportFontFiles(paths);
                }
            }
        }

        private string GetCustomFontsDir()
        {
            // The folder is created on demand, so callers can copy into or combine paths with the
            // result without checking first.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "fonts", "custom");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }

        public void LoadCustomFonts()
        {
            CustomFonts.Clear();
            // Counts only account-folder fonts; it feeds the suffix of the header text.
            int cloudCount = 0;

            var accountDir = LandaLor.Services.AppFontCatalog.AccountCustomFontsDirectory;
            // A blank or missing account folder is skipped, leaving only local fonts.
            if (!string.IsNullOrWhiteSpace(accountDir) && Directory.Exists(accountDir))
            {
                cloudCount = AppendFontsFromDirectory(accountDir, true);
            }

            var dir = GetCustomFontsDir();
            AppendFontsFromDirectory(dir, false);

            var cloudSuffix = cloudCount > 0 ? $" · gồm {cloudCount} font Cloud tài khoản" : "";
            TxtFontCount.Text = $"Đã tải lên: {CustomFonts.Count} / {20} font chữ{cloudSuffix} (Tối đa {20} font .ttf, .otf · Cộng thêm toàn bộ font Windows)";

            // The empty card is shown only when neither folder yielded a .ttf or .otf file.
            EmptyUploadCard.Visibility = CustomFonts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Appends the folder's .ttf and .otf files, sorted by file name without regard to case,
        /// and returns how many were added (0 for none). Account entries get a "[Cloud] " prefix on
        /// FileName.
        /// </summary>
        private int AppendFontsFromDirectory(string dir, bool isCloud)
        {
            var files = Directory.GetFiles(dir, "*.*")
                .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || 
                            f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (files.Count == 0) return 0;

            var dirUri = new Uri("file:///" + dir.Replace('\\', '/') + "/");
            System.Collections.Generic.ICollection<FontFamily>? activeFamilies = null;
            try
            {
                // If WPF cannot enumerate the folder, activeFamilies stays null and every file
                // falls back to its file name without extension.
                activeFamilies = Fonts.GetFontFamilies(dirUri);
            }
            catch
            {
            }

            int added = 0;
            foreach (var f in files)
            {
                var fileName = Path.GetFileName(f);
                var familyName = Path.GetFileNameWithoutExtension(f);
                
                // Try to resolve real family name loaded by WPF
                if (activeFamilies != null)
                {
                    try 
                    {
                        foreach (var family in activeFamilies)
                        {
                            // A family matches when its Source contains the file name or one of
                            // its names equals the file stem. The first match wins and the search
                            // stops.
                            if (family.Source.Contains(fileName, StringComparison.OrdinalIgnoreCase) || 
                                family.FamilyNames.Values.Any(v => v.Equals(familyName, StringComparison.OrdinalIgnoreCase)))
                            {
                                if (family.FamilyNames.Values.Count > 0)
                                {
                                    // Takes the first localized name WPF reports, which may differ
                                    // from the file stem. For example, a file named abc.ttf can
                                    // show as "Roboto".
                                    familyName = family.FamilyNames.Values.First();
                                }
                                break;
                            }
                        }
                    }
                    catch { }
                }

                CustomFonts.Add(new CustomFontItem
                {
                    FamilyName = familyName,
                    FileName = isCloud ? $"[Cloud] {fileName}" : fileName,
                    FullPath = f,
                    PreviewFontFamily = new FontFamily(dirUri, $"./#{familyName}")
                });
                added++;
            }
            return added;

        }

        /// <summary>
        /// Files whose extension is not .ttf or .otf are skipped silently. This also covers files
        /// chosen under the picker's all-files filter.
        /// </summary>
        private void ImportFontFiles(string[] filePaths)
        {
            var targetDir = GetCustomFontsDir();
            int copied = 0;
            foreach (var filePath in filePaths)
            {
                if (filePath.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
                    filePath.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                {
                    // The cap counts every listed font, account ones included, plus files already
                    // copied in this batch. For example, with 18 listed and 4 dropped, two are
                    // copied and the third hits 18+2=20, shows the limit message and stops the
                    // loop.
                    if (CustomFonts.Count + copied >= 20)
                    {
                        MessageBox.Show(this,
                            $"Đã đạt giới hạn tối đa {20} font chữ tùy chỉnh.\nVui lòng xóa bớt font cũ trước khi tải thêm font mới.",
                            "Giới hạn font chữ",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        break;
                    }

                    var fileName = Path.GetFileName(filePath);
                    var destPath = Path.Combine(targetDir, fileName);
                    try
                    {
                        // A file with the same name in the local folder is overwritten. A failed
                        // copy is reported and the loop moves on to the next file.
                        File.Copy(filePath, destPath, true);
                        copied++;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, $"Không thể sao chép font '{fileName}': {ex.Message}",
                            "Lỗi tải font", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }

            // Nothing is refreshed or announced when no file was copied.
            if (copied > 0)
            {
                LandaLor.Services.AppFontCatalog.InvalidateCache(false);
                LoadCustomFonts();
                _onFontsChanged?.Invoke();
            }
        }

        private void UploadFont_Click(object sender, RoutedEventArgs e)
        {
            // This early check spares opening the picker when the list is already full;
            // ImportFontFiles checks the cap again per file.
            if (CustomFonts.Count >= 20)
            {
                MessageBox.Show(this,
                    $"Đã đạt giới hạn tối đa {20} font chữ tùy chỉnh.\nVui lòng xóa bớt font cũ trước khi tải thêm font mới.",
                    "Giới hạn font chữ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Chọn tệp font chữ TrueType hoặc OpenType",
                Filter = "Font chữ (*.ttf;*.otf)|*.ttf;*.otf|Tất cả tệp (*.*)|*.*",
                Multiselect = true
            };

            if (dlg.ShowDialog(this) == true)
            {
                if (dlg.FileNames != null && dlg.FileNames.Length > 0)
                {
                    ImportFontFiles(dlg.FileNames);
                }
            }
        }

        private void DeleteFont_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is string fileName)
            {
                // Account fonts are recognized by the display prefix and are never deleted here.
                if (fileName.StartsWith("[Cloud] ", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this,
                        "Font chữ này được đồng bộ từ Cloud tài khoản.\nVui lòng xóa trực tiếp trong phần Quản lý Font chữ trên Web Studio để đồng bộ cho toàn bộ máy trạm.",
                        "Font chữ Cloud tài khoản",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var result = MessageBox.Show(this, $"Bạn có chắc muốn xóa font '{fileName}' không?",
                    "Xác nhận xóa font", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var dir = GetCustomFontsDir();
                    // The Tag is used as a plain file name inside the local folder.
                    var path = Path.Combine(dir, fileName);
                    try
                    {
                        // A file that is already gone is not an error; the list is still refreshed
                        // and listeners are still notified.
                        if (File.Exists(path))
                            File.Delete(path);
                        LandaLor.Services.AppFontCatalog.InvalidateCache(false);
                        LoadCustomFonts();
                        _onFontsChanged?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "Không thể xóa font: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Both the title-bar ✕ and the footer button close the window.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
