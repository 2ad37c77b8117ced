/*
 * A layout as a card in the template carousel and the layout library: the template, its rendered
 * thumbnail, its place in the event's order and whether it is the selected one. All cards share
 * one card size (GlobalBaseHeight, GlobalMaxWidth) that the window sets from the stage size; each
 * card fits its layout's aspect ratio into that size and re-announces it on NotifyDimensionsChanged.
 */
using System;
using System.Windows.Media.Imaging;

namespace LandaLor.Models;

public sealed class TemplateCard : NotifyBase
{
    /// <summary>
    /// The starting size holds until the carousel stage first reports its size.
    /// </summary>
    public static double GlobalBaseHeight { get; set; } = 360;
    public static double GlobalMaxWidth { get; set; } = 320;

    private bool _isActiveSelected;
    private int _orderNumber;

    public TemplateCard(TemplateDefinition template, BitmapSource? thumbnail)
    {
        Template = template;
        Thumbnail = thumbnail;
    }

    public TemplateDefinition Template { get; }
    public BitmapSource? Thumbnail { get; }

    public string Id => Template.Id;
    public string Name => Template.Name;
    public string? OutputKind => Template.OutputKind;
    public string DetailLabel => $"{Template.Width}x{Template.Height} px • {Template.PhotoSlots.Count} ô ảnh";

    public bool IsActiveSelected { get => _isActiveSelected; set => SetProperty(ref _isActiveSelected, value); }
    public int OrderNumber { get => _orderNumber; set => SetProperty(ref _orderNumber, value); }

    /// <summary>
    /// The card is GlobalBaseHeight tall at the layout's aspect ratio, narrowed to GlobalMaxWidth
    /// (and then shortened to keep the ratio) when that is wider. A layout without a size fills
    /// the whole card.
    /// </summary>
    public double DisplayWidth => HasSize ? Math.Min(GlobalMaxWidth, GlobalBaseHeight * Template.Width / Template.Height) : GlobalMaxWidth;
    public double DisplayHeight => HasSize ? DisplayWidth * Template.Height / Template.Width : GlobalBaseHeight;

    private bool HasSize => Template.Width > 0 && Template.Height > 0;

    public void NotifyDimensionsChanged()
    {
        OnPropertyChanged(nameof(DisplayWidth));
        OnPropertyChanged(nameof(DisplayHeight));
    }
}
