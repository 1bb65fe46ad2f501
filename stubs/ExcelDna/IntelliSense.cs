// Stand-in for ExcelDna.IntelliSense: the in-cell function tips are drawn by Excel's own windows,
// which the stand-in host does not have, so Install and Uninstall do nothing.
namespace ExcelDna.IntelliSense
{
    public static class IntelliSenseServer
    {
        public static void Install() { }

        public static void Uninstall() { }
    }
}
