/*
 * Appends "/" when missing: "api" becomes "api/", and "api/" stays.
 */
namespace Dranotra.FENRAZO.Shared;

public static class StringExtensions
{
    public static string EnsureTrailingSlash(this string value)
    {
        return value.EndsWith('/') ? value : $"{value}/";
    }
}
