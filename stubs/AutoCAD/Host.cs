// AutoCAD stand-in (not AutoCAD): acad.exe's start.
namespace Autodesk.AutoCAD
{
    internal static class Host
    {
        private static int Main(string[] args)
        {
            return 0;
        }
    }
}
