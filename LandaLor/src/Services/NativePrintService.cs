/*
 * Sends finished image files straight to a Windows printer by name, for the print flows that hold
 * no printer profile (the session print and the gallery reprint). The work is PrinterService's
 * spooler path, so the printer's saved profile, when there is one, still gives the DPI, the
 * borderless choice and the alignment. The answer is whether Windows took the job; a refusal is
 * written to the app log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LandaLor.Models;

namespace LandaLor.Services;

public static class NativePrintService
{
    public static bool PrintImageFiles(string[] filePaths, string printerName, int copies, string? paperSize, bool protectFrame,
        string? overlayPath, List<PhotoSlot>? qrSlots, int templateWidth, int templateHeight, string? qrPayload)
    {
        try
        {
            PrinterService.SendToPrinter(filePaths, printerName, copies, paperSize, null, 0, null, 0, protectFrame, overlayPath, qrSlots,
                templateWidth, templateHeight, qrPayload, "LandaLor - " + Path.GetFileName(filePaths.FirstOrDefault() ?? ""));
            return true;
        }
        catch (Exception ex)
        {
            GnLog.Info(nameof(NativePrintService), $"Máy in {printerName} không nhận lệnh in: {ex.Message}");
            return false;
        }
    }
}
