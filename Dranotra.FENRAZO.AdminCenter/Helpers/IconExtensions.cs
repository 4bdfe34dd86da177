/*
 * Defines four WPF attached properties that any element can carry to describe an icon: a glyph
 * string, its dock side, its font size and its margin. Each property has the static Set/Get pair
 * that XAML needs to set and read it on an element. This class only stores the values and draws
 * nothing; styles or templates that read them decide how the icon looks.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dranotra.FENRAZO.AdminCenter.Helpers;

public static class IconExtensions
{
    /// <summary>
    /// The default is null, so GetMdl2Icon returns null until a value is set.
    /// </summary>
    public static readonly DependencyProperty Mdl2IconProperty =
        DependencyProperty.RegisterAttached("Mdl2Icon", typeof(string), typeof(IconExtensions),
            new PropertyMetadata(null));

    /// <summary>
    /// Unset elements report Dock.Left.
    /// </summary>
    public static readonly DependencyProperty IconPlacementProperty =
        DependencyProperty.RegisterAttached("IconPlacement", typeof(Dock), typeof(IconExtensions),
            new PropertyMetadata(Dock.Left));

    /// <summary>
    /// Unset elements report 14.0.
    /// </summary>
    public static readonly DependencyProperty IconFontSizeProperty =
        DependencyProperty.RegisterAttached("IconFontSize", typeof(double), typeof(IconExtensions),
            new PropertyMetadata(14.0));

    /// <summary>
    /// Thickness(8, 0, 8, 0) means 8 on the left and right and 0 on the top and bottom.
    /// </summary>
    public static readonly DependencyProperty IconMarginProperty =
        DependencyProperty.RegisterAttached("IconMargin", typeof(Thickness), typeof(IconExtensions),
            new PropertyMetadata(new Thickness(8, 0, 8, 0)));

    /// <summary>
    /// The name given to RegisterAttached, "Mdl2Icon", must match the Get/Set suffix for XAML to
    /// resolve the attached property.
    /// </summary>
    public static void SetMdl2Icon(DependencyObject element, string value) =>
        element.SetValue(Mdl2IconProperty, value);
    public static string GetMdl2Icon(DependencyObject element) =>
        (string)element.GetValue(Mdl2IconProperty);

    public static void SetIconPlacement(DependencyObject element, Dock value) =>
        element.SetValue(IconPlacementProperty, value);
    public static Dock GetIconPlacement(DependencyObject element) =>
        (Dock)element.GetValue(IconPlacementProperty);

    public static void SetIconFontSize(DependencyObject element, double value) =>
        element.SetValue(IconFontSizeProperty, value);
    public static double GetIconFontSize(DependencyObject element) =>
        (double)element.GetValue(IconFontSizeProperty);

    public static void SetIconMargin(DependencyObject element, Thickness value) =>
        element.SetValue(IconMarginProperty, value);
    public static Thickness GetIconMargin(DependencyObject element) =>
        (Thickness)element.GetValue(IconMarginProperty);
}
