/*
 * Holds the qbXML version given to request envelopes; the string form renders version="16.0".
 */
namespace MelreTor.Data;

public static class Constants
{
    public static string QBXML_VERSION = "16.0";

    public static string QBXML_VERSION_STRING => string.Format("version=\"{0}\"", QBXML_VERSION);
}
