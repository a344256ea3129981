namespace NinjaManagerApp
{
    /// <summary>
    /// Named texts shared by the app's classes.
    /// </summary>
    internal static class ResTable
    {
        /// <summary>
        /// The last feedback that the add-on sends when it is aborted, with its leading star.
        /// </summary>
        internal const string STR_QUIT = "*Aborted";

        internal const string STR_DEBUG_CREATING = "NinjaTrader";
        internal const string STR_DEBUG_XML_ERROR = "XML error";
    }
}
