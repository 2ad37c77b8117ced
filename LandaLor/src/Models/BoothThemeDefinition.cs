/*
 * A start-screen theme: its texts, colours as hex strings, and for themes loaded from files the
 * images beside the theme JSON and that file's text layers. AccentBrush and SecondaryBrush turn the
 * hex colours into brushes, or give null when a colour is missing or not a colour, so the screen
 * can use its own fallback.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace LandaLor.Models;

public sealed class BoothThemeDefinition
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string CtaText { get; set; } = "";
    public string? BackgroundHex { get; set; }
    public string? AccentHex { get; set; }
    public string? SecondaryHex { get; set; }
    public string? ThumbnailPath { get; set; }
    public string? BackgroundImagePath { get; set; }
    public string? TextOverlayImagePath { get; set; }
    public string? JsonPath { get; set; }
    public int CanvasWidth { get; set; }
    public int CanvasHeight { get; set; }
    public List<ThemeLayer> Layers { get; set; } = new();

    public SolidColorBrush? AccentBrush => ToBrush(AccentHex);
    public SolidColorBrush? SecondaryBrush => ToBrush(SecondaryHex);

    private static SolidColorBrush? ToBrush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>
/// One layer of a theme file, as the file names its keys ("name", "text").
/// </summary>
public sealed class ThemeLayer
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}
