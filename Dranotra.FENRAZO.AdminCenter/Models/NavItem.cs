/*
 * Menu entry that pairs a title and icon text with a view type and a factory that builds the view.
 * The icon text is normalized once, in the constructor.
 */
using System;
using System.Windows.Controls;

namespace Dranotra.FENRAZO.AdminCenter.Models;

public class NavItem
{
    public NavItem(string title, string mdl2Glyph, Func<UserControl> viewFactory, Type viewType)
    {
        Title      = title;
        Icon       = ConvertFromEntity(mdl2Glyph);
        ViewType   = viewType;
        CreateView = viewFactory;
    }

    public string        Title      { get; }
    public string        Icon       { get; }
    public Type          ViewType   { get; }

    public Func<UserControl> CreateView { get; }

    private static string ConvertFromEntity(string glyph)
    {
        if (string.IsNullOrWhiteSpace(glyph)) return glyph;

        if (glyph.StartsWith("&#x", StringComparison.OrdinalIgnoreCase) &&
            glyph.EndsWith(";") &&
            int.TryParse(glyph[3..^1], System.Globalization.NumberStyles.HexNumber, null, out int cp))
            return char.ConvertFromUtf32(cp);

        if (glyph.StartsWith("\\u", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(glyph[2..], System.Globalization.NumberStyles.HexNumber, null, out int cp2))
            return char.ConvertFromUtf32(cp2);

        return glyph;
    }
}
