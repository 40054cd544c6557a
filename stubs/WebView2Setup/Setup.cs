// Stand-in for the Microsoft Edge WebView2 installer that the product bundles. Run with
// /install, it installs the stand-in runtime (stubs/WebView2) by writing its version file.
using System;
using System.IO;

internal static class Setup
{
    private static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/install") < 0) return 1;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebView2StandIn");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "version.txt"), typeof(Setup).Assembly.GetName().Version.ToString());
        return 0;
    }
}
