/*
 * Builds the list of print layouts from the built-in asset file and the user's own file, and
 * records deletions as a separate list of ids instead of editing the built-in file. Load merges
 * both sources, drops deleted ids, keeps the last entry per id so a user layout overrides a
 * built-in one with the same id, and fills in a printer for layouts that have none. SaveCustom and
 * DeleteCustom keep the user file and the deleted list in step with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LandaLor.Models;

namespace LandaLor.Services;

public sealed class TemplateRepository
{
    private static string DeletedPath => Path.Combine(AppPaths.UserRoot, "Config", "deleted-templates.json");

    private static List<string> DeletedIds()
        => File.Exists(DeletedPath)
            ? JsonFile.Read<List<string>>(DeletedPath)
            : new List<string>();

    private static int DetermineDefaultPrinterIndex(TemplateDefinition template)
    {
        // Nếu đã có PrinterIndex hợp lệ (chính dùng = 1, phụ dùng = 2), giữ nguyên
        if (template.PrinterIndex == 1 || template.PrinterIndex == 2)
        {
            return template.PrinterIndex;
        }

        // Xác định Mẫu A4 / Báo (gắn cứng máy phụ số 2 nếu thỏa mãn một trong các điều kiện)
        var outputKind = template.OutputKind ?? "";
        var name = template.Name ?? "";
        var id = template.Id ?? "";

        // Printer 2 is chosen when the output kind or name contains "A4", "báo" or "newspaper", or
        // the id contains "A4", all ignoring case; otherwise the page shape decides below.
        bool isA4Prefer = outputKind.Contains("A4", StringComparison.OrdinalIgnoreCase) ||
                          outputKind.Contains("báo", StringComparison.OrdinalIgnoreCase) ||
                          outputKind.Contains("newspaper", StringComparison.OrdinalIgnoreCase) ||
                          name.Contains("A4", StringComparison.OrdinalIgnoreCase) ||
                          name.Contains("báo", StringComparison.OrdinalIgnoreCase) ||
                          name.Contains("newspaper", StringComparison.OrdinalIgnoreCase) ||
                          id.Contains("A4", StringComparison.OrdinalIgnoreCase);

        if (!isA4Prefer && template.Width > 0 && template.Height > 0)
        {
            // Tỉ lệ khổ A4 dọc (210x297mm) là ~1.414
            double ratio = (double)Math.Max(template.Width, template.Height) / Math.Min(template.Width, template.Height);
            if (ratio >= 1.38 && ratio <= 1.45)
            {
                isA4Prefer = true;
            }
        }

        return isA4Prefer ? 2 : 1;
    }

    public IReadOnlyList<TemplateDefinition> Load()
    {
        var items = new List<TemplateDefinition>();

        var builtInPath = AppPaths.ResolveAssetPath("templates/templates.json");
        if (File.Exists(builtInPath))
            items.AddRange(JsonFile.Read<List<TemplateDefinition>>(builtInPath));

        if (File.Exists(AppPaths.UserTemplatesPath))
            items.AddRange(JsonFile.Read<List<TemplateDefinition>>(AppPaths.UserTemplatesPath));

        // Deleted ids are matched ignoring case, so one entry hides the built-in and the user
        // layout with that id alike.
        var deleted = DeletedIds().ToHashSet(StringComparer.OrdinalIgnoreCase);

        var mergedTemplates = items
            .Where(t => !deleted.Contains(t.Id))
            .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last())
            .ToList();

        foreach (var t in mergedTemplates)
        {
            // Only a zero or negative index is filled in; any positive value, including one above
            // 2, is kept as stored.
            if (t.PrinterIndex <= 0)
            {
                t.PrinterIndex = DetermineDefaultPrinterIndex(t);
            }
        }

        return mergedTemplates;
    }

    public void SaveCustom(TemplateDefinition template)
    {
        if (template.PrinterIndex <= 0)
        {
            template.PrinterIndex = DetermineDefaultPrinterIndex(template);
        }

        // If re-saving a template that was previously deleted, un-delete it first
        var deleted = DeletedIds();
        if (deleted.RemoveAll(id => id.Equals(template.Id, StringComparison.OrdinalIgnoreCase)) > 0)
            JsonFile.Write(DeletedPath, deleted);

        var existing = File.Exists(AppPaths.UserTemplatesPath)
            ? JsonFile.Read<List<TemplateDefinition>>(AppPaths.UserTemplatesPath)
            : new List<TemplateDefinition>();
        existing.RemoveAll(item => item.Id.Equals(template.Id, StringComparison.OrdinalIgnoreCase));
        existing.Add(template);
        JsonFile.Write(AppPaths.UserTemplatesPath, existing);
    }

    /// <summary>
    /// The id goes into the deleted list, which also hides a built-in layout, and any user copy is
    /// removed; a later SaveCustom with the same id takes it off the list again.
    /// </summary>
    public void DeleteCustom(string templateId)
    {
        var deleted = DeletedIds();
        if (!deleted.Contains(templateId))
        {
            deleted.Add(templateId);
            JsonFile.Write(DeletedPath, deleted);
        }

        if (File.Exists(AppPaths.UserTemplatesPath))
        {
            var existing = JsonFile.Read<List<TemplateDefinition>>(AppPaths.UserTemplatesPath);
            existing.RemoveAll(item => item.Id.Equals(templateId, StringComparison.OrdinalIgnoreCase));
            JsonFile.Write(AppPaths.UserTemplatesPath, existing);
        }
    }
}
