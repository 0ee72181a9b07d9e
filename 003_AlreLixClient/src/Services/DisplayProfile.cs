using System;
using System.Windows;

namespace AlreLix.Client.Services;

/// <summary>
/// Sizes of the notification window's chrome for one screen size. The XAML defaults (header 120,
/// footer 140, icon and title 36) are the sizes for a 1920×1080 screen; other screens scale by the
/// smaller of the width and height ratios, kept between 0.6 and 2.
/// </summary>
public sealed class DisplayProfile
{
    public double HeaderHeight { get; private init; }
    public double FooterHeight { get; private init; }
    public double ButtonHeight { get; private init; }
    public double ButtonWidth { get; private init; }
    public double ButtonFontSize { get; private init; }
    public double IconFontSize { get; private init; }
    public double TitleFontSize { get; private init; }
    public double CountdownFontSize { get; private init; }
    public Thickness BodyMargin { get; private init; }
    public Thickness MessageMargin { get; private init; }

    public static DisplayProfile GetProfile(double width, double height)
    {
        double scale = Math.Clamp(Math.Min(width / 1920.0, height / 1080.0), 0.6, 2.0);
        double S(double value) => Math.Round(value * scale);
        return new DisplayProfile
        {
            HeaderHeight = S(120),
            FooterHeight = S(140),
            ButtonHeight = S(64),
            ButtonWidth = S(280),
            ButtonFontSize = S(28),
            IconFontSize = S(36),
            TitleFontSize = S(36),
            CountdownFontSize = S(20),
            BodyMargin = new Thickness(S(24), S(8), S(24), S(8)),
            MessageMargin = new Thickness(S(16))
        };
    }
}
