/*
 * Deletes a file if it exists and reports whether it was deleted; an empty path, a missing file or
 * any exception from File.Delete all give false instead of throwing.
 */
namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.Util
{
    internal static class UtilFile
    {
        public static bool DeleteFile(string pathFile)
        {
            if (string.IsNullOrEmpty(pathFile))
            {
                return false;
            }

            if (File.Exists(pathFile))
            {
                try
                {
                    File.Delete(pathFile);
                    return true;
                }
                catch { }
            }

            return false;
        }
    }
}
