// Stand-in for the WebView2 SDK and its runtime (a renderer that exists only on Windows).
// Only the members the program calls, under the real package's names. The stand-in runtime
// counts as installed once MicrosoftEdgeWebView2Setup (stubs/WebView2Setup) has written its
// version file.
using System;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        // Answers the installed runtime's version, or null when none is installed.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebView2StandIn", "version.txt");
            return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // Renders no HTML: paints the address it was sent to.
    public class WebView2 : Control
    {
        private Uri source;

        // A page's default background, as the real control has.
        public WebView2() { BackColor = System.Drawing.Color.White; }

        public Uri Source
        {
            get { return source; }
            set { source = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (source != null) TextRenderer.DrawText(e.Graphics, source.ToString(), Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
