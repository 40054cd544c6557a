/*
 * Builds the main window around one WebView2 control aimed at web/index.html beside the
 * executable. With a splash, the form starts invisible and ActivateAfterSplash shows and focuses
 * it at handoff.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// The main window: one WebView2 control filling it, showing web/index.html next to the exe.
/// </summary>
internal class MainForm : Form
{
    private Microsoft.Web.WebView2.WinForms.WebView2 web;

    public MainForm(bool splashFirst)
    {
        Text = "TUNE OPTIMIZER";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 700);
        BackColor = Color.FromArgb(9, 22, 45);
        // 启动画面播放时先完全透明地建好、加载页面，交接时不黑屏
        if (splashFirst) Opacity = 0;

        web = new Microsoft.Web.WebView2.WinForms.WebView2();
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        // Any exception while building the path or URI is swallowed, so startup continues with a
        // blank control.
        try { web.Source = new Uri(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "web", "index.html")); } catch { }
    }

    public void ActivateAfterSplash()
    {
        // Undoes the zero opacity set when splashFirst was true.
        Opacity = 1;
        Activate();
    }
}
