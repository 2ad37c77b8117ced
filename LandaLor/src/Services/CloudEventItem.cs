/*
 * Defines an immutable record whose equality compares all six fields by value.
 */
namespace LandaLor.Services;

public sealed record CloudEventItem(
    string Id,
    string Name,
    int Revision,
    string? Location = null,
    string? Date = null,
    string? Time = null)
{
    /// <summary>
    /// Name "Gala" with Revision 3 renders as "Gala · bản 3".
    /// </summary>
    public override string ToString() => $"{Name} · bản {Revision}";
}
