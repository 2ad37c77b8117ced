/*
 * Kinds of element a template layout can hold, from photo slots to shapes.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace LandaLor.Models;

public enum TemplateElementType
{
    PhotoSlot,
    Image,
    Text,
    QrCode,
    Shape
}
