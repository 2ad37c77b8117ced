/*
 * Handles preset files dragged onto the filter list. The drag-over handler shows a copy cursor
 * only when at least one path ends in .xmp, in any letter case. The drop handler keeps only
 * existing .xmp files and passes them to the batch importer. The importer imports each file on its
 * own through the effect catalog, counting successes and collecting per-file error messages. It
 * then reloads the effect list with the last imported preset selected and shows a single summary
 * message box.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    // =======================
    // XMP DRAG & DROP HANDLERS
    // =======================

    private void FilterList_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Existence isn't checked here; the drop handler filters again with File.Exists, so a
            // drop that shows the copy cursor can still be rejected.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Any(f => string.Equals(Path.GetExtension(f), ".xmp", StringComparison.OrdinalIgnoreCase)))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }
        }
        // Handled is set on both paths so the chosen effect, including None, is the one the list
        // uses.
        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    private void FilterList_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (files == null || files.Length == 0) return;

        // When at least one valid file remains, non-.xmp and missing files are skipped without any
        // message.
        var xmps = files.Where(f => File.Exists(f) && string.Equals(Path.GetExtension(f), ".xmp", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (xmps.Length == 0)
        {
            System.Windows.MessageBox.Show("Chỉ hỗ trợ kéo thả file preset màu định dạng .XMP (Adobe Lightroom / Camera Raw).", "Định dạng không hỗ trợ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        ImportXmpFilesBatch(xmps);
    }

    private void ImportXmpFilesBatch(string[] files)
    {
        PhotoEffectDefinition? lastImported = null;
        int successCount = 0;
        var failures = new System.Collections.Generic.List<string>();

        // A failing file doesn't stop the loop; its exception message is recorded and the next
        // file is tried.
        foreach (var file in files)
        {
            try
            {
                // Holds the last file that succeeded: if A imports and B fails, A is selected.
                lastImported = PhotoEffectCatalog.ImportXmp(file);
                successCount++;
            }
            catch (Exception ex)
            {
                failures.Add($"• {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        if (lastImported != null)
        {
            // The list is reloaded even when some files failed.
            ReloadPhotoEffects(lastImported.Id);
        }

        // When every file fails, successCount is 0 and only the error branch runs.
        if (failures.Count == 0 && successCount > 0)
        {
            StatusText = successCount == 1
                ? $"Đã nhập preset .XMP: {lastImported!.Name} ({lastImported.FeatureSummary})"
                : $"Đã nhập thành công {successCount} preset .XMP!";

            System.Windows.MessageBox.Show(
                successCount == 1
                    ? $"Đã nhập preset '{lastImported!.Name}' thành công!\nThông số giải mã: {lastImported.FeatureSummary}\n\nNhấn biểu tượng Đám mây (Cloud) để lưu lên Cloud riêng của tài khoản."
                    : $"Đã nhập thành công {successCount} preset .XMP!\n\nNhấn 'Đồng bộ Cloud' để lưu tất cả lên Cloud riêng của tài khoản.",
                "Lumora — XMP Pro Engine", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        else if (failures.Count > 0)
        {
            // Only the first six failures are listed: with 10 failures the count still says 10,
            // but four are left out.
            System.Windows.MessageBox.Show(
                successCount > 0 
                    ? $"Đã nhập thành công {successCount} file.\n\nKhông thể nhập {failures.Count} file:\n{string.Join("\n", failures.Take(6))}"
                    : "Không thể nhập file .XMP:\n" + string.Join("\n", failures.Take(6)),
                "Kết quả nhập .XMP", System.Windows.MessageBoxButton.OK, successCount > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Error);
        }
    }
}
