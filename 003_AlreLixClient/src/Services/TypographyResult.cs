using System.Windows;

namespace AlreLix.Client.Services;

/// <summary>
/// Font size, line height and measured sizes chosen for one notification text.
/// </summary>
public class TypographyResult
{
    public double FontSize { get; set; }
    public double LineHeight { get; set; }
    public double ContentWidth { get; set; }
    public double ContentHeight { get; set; }
    public double ViewportWidth { get; set; }
    public double ViewportHeight { get; set; }
    public bool NeedsAutoScroll { get; set; }
    public int LineCount { get; set; }
    public TextAlignment RecommendedAlignment { get; set; }
}
