// Stand-in for the program's hidden texts: it decodes nothing and returns each text's number as
// its text.
namespace Support
{
    internal static class StringTable
    {
        internal static string hd(int number) => number.ToString();
    }

    internal static class ResourceLoader
    {
        internal static string GetString(int number) => StringTable.hd(number);
    }
}
