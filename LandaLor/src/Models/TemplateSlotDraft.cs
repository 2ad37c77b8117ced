/*
 * One slot of the custom-template builder while it is being edited. It raises change notices so
 * the slot table shows renumbering and edits; FromPhotoSlot and ToPhotoSlot convert from and to the
 * saved slot, with the rotation kept in whole degrees here.
 */
using System;

namespace LandaLor.Models;

public sealed class TemplateSlotDraft : NotifyBase
{
    private int _photoNumber;
    private double _left;
    private double _top;
    private double _width;
    private double _height;
    private int _rotation;

    public int PhotoNumber { get => _photoNumber; set => SetProperty(ref _photoNumber, value); }
    public double Left { get => _left; set => SetProperty(ref _left, value); }
    public double Top { get => _top; set => SetProperty(ref _top, value); }
    public double Width { get => _width; set => SetProperty(ref _width, value); }
    public double Height { get => _height; set => SetProperty(ref _height, value); }
    public int Rotation { get => _rotation; set => SetProperty(ref _rotation, value); }

    public static TemplateSlotDraft FromPhotoSlot(PhotoSlot slot) => new()
    {
        PhotoNumber = slot.PhotoNumber,
        Left = slot.Left,
        Top = slot.Top,
        Width = slot.Width,
        Height = slot.Height,
        Rotation = (int)Math.Round(slot.Rotation)
    };

    public PhotoSlot ToPhotoSlot() => new()
    {
        PhotoNumber = PhotoNumber,
        Left = Left,
        Top = Top,
        Width = Width,
        Height = Height,
        Rotation = Rotation
    };
}
