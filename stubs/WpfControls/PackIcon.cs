// Stand-in for the PackIcon of the MaterialDesignThemes library, which the package registry here does not serve:
// draws the icon's path from the Material.Icons package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// The kinds that the program uses; the names are those of Material.Icons' MaterialIconKind.
/// </summary>
public enum PackIconKind
{
    ContentCopy,
    Delete,
    Connection,
    Cog,
    WindowMinimize,
    Close,
    ShieldSearch,
    ShieldOffOutline,
    NfcVariant,
    NfcVariantOff
}

/// <summary>
/// Fills the icon's path with Foreground, scaled from the icons' 24 by 24 grid to the control's size.
/// </summary>
public class PackIcon : Control
{
    private const double IconGridSize = 24;

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
                                    new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIcon()
    {
        Width = 16;
        Height = 16;
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        MaterialIconKind iconKind = Enum.Parse<MaterialIconKind>(Kind.ToString());
        Geometry geometry = Geometry.Parse(MaterialIconDataProvider.GetData(iconKind));

        drawingContext.PushTransform(new ScaleTransform(ActualWidth / IconGridSize, ActualHeight / IconGridSize));
        drawingContext.DrawGeometry(Foreground, null, geometry);
        drawingContext.Pop();
    }
}
