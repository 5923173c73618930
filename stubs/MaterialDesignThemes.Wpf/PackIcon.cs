// Stand-in for the MaterialDesignThemes NuGet package (not served here): only the PackIcon control
// the views use. It draws one plain Unicode glyph per icon kind instead of the package's vector icons.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

/// <summary>The icon kinds the views use.</summary>
public enum PackIconKind
{
    AlertCircle,
    CheckCircle,
    Close,
    Cog,
    ContentCopy,
    Delete,
    Download,
    Export,
    FileDocument,
    Import,
    Information,
    Keyboard,
    LoadingCircle,
    Monitor,
    Pencil,
    Pin,
    PinOff,
    Play,
    Plus,
    Refresh,
    ViewDashboard,
}

/// <summary>A text glyph for a <see cref="PackIconKind"/>; <c>Foreground</c> colours it.</summary>
public class PackIcon : TextBlock
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new PropertyMetadata(PackIconKind.Information, (d, _) => ((PackIcon)d).UpdateGlyph()));

    public PackIcon()
    {
        TextAlignment = TextAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        UpdateGlyph();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private void UpdateGlyph() => Text = Kind switch
    {
        PackIconKind.AlertCircle => "⚠",
        PackIconKind.CheckCircle => "✔",
        PackIconKind.Close => "✕",
        PackIconKind.Cog => "⚙",
        PackIconKind.ContentCopy => "⧉",
        PackIconKind.Delete => "🗑",
        PackIconKind.Download => "⤓",
        PackIconKind.Export => "⇪",
        PackIconKind.FileDocument => "🗎",
        PackIconKind.Import => "⇩",
        PackIconKind.Keyboard => "⌨",
        PackIconKind.LoadingCircle => "◌",
        PackIconKind.Monitor => "🖵",
        PackIconKind.Pencil => "✎",
        PackIconKind.Pin => "📌",
        PackIconKind.PinOff => "⌖",
        PackIconKind.Play => "▶",
        PackIconKind.Plus => "+",
        PackIconKind.Refresh => "⟳",
        PackIconKind.ViewDashboard => "▦",
        _ => "ℹ",
    };
}
