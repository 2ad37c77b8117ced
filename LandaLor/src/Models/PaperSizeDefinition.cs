/*
 * Describes print paper sizes by name and their pixel size at 300 DPI, with a fixed list of
 * supported sizes in inch and ISO A formats.
 */
namespace LandaLor.Models;

/// <summary>
/// Definition of a print paper size with its actual 300 DPI pixel dimensions.
/// </summary>
public class PaperSizeDefinition
{
    public string Name { get; set; } = "4 x 6";
    public int BaseWidth { get; set; } = 1200;   // 300 DPI width in pixels
    public int BaseHeight { get; set; } = 1800;  // 300 DPI height in pixels

    /// <summary>
    /// The constructor overwrites the property defaults, so every instance carries the given
    /// values; for example, 4 x 6 inches at 300 DPI is 1200 by 1800.
    /// </summary>
    public PaperSizeDefinition(string name, int width300, int height300)
    {
        Name = name;
        BaseWidth = width300;
        BaseHeight = height300;
    }

    /// <summary>
    /// Returns only the name, so a list that shows the object displays "4 x 6" or "A4".
    /// </summary>
    public override string ToString() => Name;

    /// <summary>All supported paper sizes calculated at 300 DPI.</summary>
    public static List<PaperSizeDefinition> AllSizes { get; } = new()
    {
        new PaperSizeDefinition("2 x 6", 600, 1800),
        new PaperSizeDefinition("4 x 6", 1200, 1800),
        new PaperSizeDefinition("4 x 8", 1200, 2400),
        new PaperSizeDefinition("5 x 7", 1500, 2100),
        new PaperSizeDefinition("6 x 8", 1800, 2400),
        new PaperSizeDefinition("6 x 9", 1800, 2700),
        new PaperSizeDefinition("8 x 10", 2400, 3000),
        new PaperSizeDefinition("8.5 x 11", 2550, 3300),
        new PaperSizeDefinition("A7", 874, 1240),
        new PaperSizeDefinition("A6", 1240, 1748),
        new PaperSizeDefinition("A5", 1748, 2480),
        new PaperSizeDefinition("A4", 2480, 3508)
    };
}
