// Stand-in for ExcelDna.IntelliSense: the in-cell function tips are drawn by Excel's own windows,
// which the stand-in host does not have, so Install and Uninstall only record the state.
namespace ExcelDna.IntelliSense
{
    public static class IntelliSenseServer
    {
        public static bool IsInstalled { get; private set; }

        public static void Install() => IsInstalled = true;

        public static void Uninstall() => IsInstalled = false;
    }
}
