/*
 * Holds a font's family name, file name, full path and an optional family used to draw its
 * preview.
 */
using System.Windows.Media;

namespace LandaLor.Views
{
    public class CustomFontItem
    {
        public string FamilyName { get; set; } = "";
        public string FileName { get; set; } = "";
        public string FullPath { get; set; } = "";
        public FontFamily? PreviewFontFamily { get; set; }
    }
}
