/*
 * Starts the desktop app: it claims a single-instance mutex, makes sure a WebView2 runtime is
 * present, then runs the main window with a splash animation on top. When the runtime is missing,
 * Main shows RuntimeInstallForm as a modal dialog. The dialog runs Install on a worker thread,
 * which uses FindBootstrap, DownloadBootstrap and RunWebView2Bootstrap, reports back through
 * BeginInvoke, and returns OK only when the runtime can be found afterwards. SplashForm plays a
 * sorted folder of JPEG frames timed by a stopwatch, fading in and out. Closing it hands
 * activation to the main form, which is already built. CoverBox draws each frame so it covers the
 * window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);

    [System.Runtime.InteropServices.DllImport("shcore.dll")]
    private static extern int SetProcessDpiAwareness(int value);

    private static bool WebView2RuntimeAvailable()
    {
        try
        {
            // Any exception, such as no runtime being installed, counts as not available, and so
            // does an empty or blank version string.
            string v = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            return !String.IsNullOrWhiteSpace(v);
        }
        catch { return false; }
    }

    // 运行包里自带的微软官方 WebView2 Evergreen 安装器（离线也能装，失败再联网）
    internal static string FindBootstrap()
    {
        try
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            string p = Path.Combine(dir, "MicrosoftEdgeWebView2Setup.exe");
            // The executable's own folder is checked before its tools subfolder; null means
            // neither file exists or the path lookup threw.
            if (File.Exists(p)) return p;
            string p2 = Path.Combine(dir, "tools", "MicrosoftEdgeWebView2Setup.exe");
            if (File.Exists(p2)) return p2;
        }
        catch { }
        return null;
    }

    internal static string DownloadBootstrap()
    {
        try
        {
            // Downloads to a fixed name in the temp folder, overwriting any earlier copy; any
            // failure returns null so the caller can report it.
            string tmp = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebView2Setup.exe");
            using (var wc = new System.Net.WebClient())
            {
                wc.Headers.Add("User-Agent", "Mozilla/5.0");
                wc.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", tmp);
            }
            return File.Exists(tmp) ? tmp : null;
        }
        catch { return null; }
    }

    internal static bool RunWebView2Bootstrap(string path)
    {
        try
        {
            // Runs the installer silently with no window and waits up to 300000 ms (five minutes);
            // on timeout the process is killed and false is returned.
            var psi = new ProcessStartInfo(path, "/silent /install");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi))
            {
                if (p == null) return false;
                if (!p.WaitForExit(300000)) { try { p.Kill(); } catch { } return false; }
            }
            // Success is judged by querying the runtime again, not by the installer's exit code.
            return WebView2RuntimeAvailable();
        }
        catch { return false; }
    }

    [STAThread]
    private static void Main()
    {
        // 极早的“进来了”日志：哪怕 WebView2 环境没了也留痕，方便外部确认 exe 确实执行到这里
        string logDir;
        try
        {
            // The timestamp line is appended before anything else, so a run leaves a trace even if
            // later startup fails; all errors here are ignored.
            logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TUNE_WebView2");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "启动日志.txt"), DateTime.Now.ToString("HH:mm:ss.fff") + " Main start" + Environment.NewLine);
        }
        catch { }

        // 进程级 Per-Monitor V2 高 DPI：多屏切换/换分辨率时文字不会糊
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
        // Both DPI calls are wrapped so that a missing entry point or an already-set awareness
        // cannot stop startup; their results are ignored.
        try { SetProcessDpiAwareness(2); } catch { }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool createdNew;
        // The mutex is created already owned; if another process holds the name, createdNew is
        // false and this instance exits without showing anything.
        var mutex = new System.Threading.Mutex(true, "TUNE_Optimizer_WebView2_SingleInstance", out createdNew);
        if (!createdNew) return;
        GC.KeepAlive(mutex);

        try
        {
            // An exception anywhere in the check or the install dialog is swallowed, and startup
            // continues to the main form.
            if (!WebView2RuntimeAvailable())
            {
                using (var install = new RuntimeInstallForm())
                {
                    var r = install.ShowDialog();
                    // Any result other than OK, including Abort after a failed download or
                    // install, shows the manual-install message and ends the program.
                    if (r != DialogResult.OK)
                    {
                        MessageBox.Show("自动安装 WebView2 运行时没有完成。\n请手动安装微软官方运行时后再打开：\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703",
                            "TUNE OPTIMIZER 运行环境", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }
        }
        catch { }

        // 关键：主窗口必须先建好，再让启动画面播放，
        // 这样播放结束瞬间就是满的，交接时不会再黑一下。
        var main = new MainForm(true);

        var splash = new SplashForm();
        // Whatever closes the splash, the main form is then asked to activate; errors there are
        // ignored.
        splash.FormClosed += delegate
        {
            try { main.ActivateAfterSplash(); } catch { }
        };
        // The splash is shown modeless before the message loop starts, so both forms share the
        // loop that Application.Run(main) drives.
        splash.Show();
        Application.Run(main);
        // Keeping the mutex referenced until Application.Run returns stops it from being
        // collected, and so released, while the main form runs.
        GC.KeepAlive(mutex);
    }
}

// 保持比例铺满并居中裁剪，避免图片被拉伸
internal class CoverBox : PictureBox
{
    /// <summary>
    /// With no image the default painting runs, and a drawing error also falls back to it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs pe)
    {
        if (Image == null) { base.OnPaint(pe); return; }
        try
        {
            pe.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            pe.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The larger of the two ratios makes the image cover both dimensions, and the overflow
            // is split evenly so it crops at the centre. For example, a 400x300 client and an
            // 800x400 image give scale max(0.5, 0.75) = 0.75, a 600x300 rectangle and x = -100,
            // trimming 100 px from each side.
            float scale = Math.Max((float)ClientSize.Width / Image.Width, (float)ClientSize.Height / Image.Height);
            int w = (int)(Image.Width * scale);
            int h = (int)(Image.Height * scale);
            int x = (ClientSize.Width - w) / 2;
            int y = (ClientSize.Height - h) / 2;
            pe.Graphics.DrawImage(Image, new Rectangle(x, y, w, h));
        }
        catch { base.OnPaint(pe); }
    }
}

/// <summary>
/// Modal dialog that installs the WebView2 runtime without user input. When first shown it starts
/// Install on a pool thread. That thread touches controls only through BeginInvoke and finishes by
/// setting DialogResult to OK or Abort and closing, which ends ShowDialog in Main.
/// </summary>
internal class RuntimeInstallForm : Form
{
    private Label lab;
    private Label sub;
    private ProgressBar bar;
    private string bootstrap;

    public RuntimeInstallForm()
    {
        Text = "TUNE OPTIMIZER · 运行环境";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        // With no control box and no minimise or maximise buttons, the user has no title-bar way
        // to close the dialog; Install closes it.
        ControlBox = false;
        TopMost = true;
        ClientSize = new Size(500, 190);
        BackColor = Color.FromArgb(24, 20, 52);

        lab = new Label();
        lab.Text = "检测到这台电脑缺少 WebView2 运行时，正在自动安装…";
        lab.ForeColor = Color.White;
        lab.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold);
        lab.AutoSize = false;
        lab.SetBounds(24, 24, 452, 30);
        Controls.Add(lab);

        sub = new Label();
        sub.Text = "安装包自带微软官方安装器，装好后会自动继续启动。";
        sub.ForeColor = Color.FromArgb(190, 195, 235);
        sub.Font = new Font("Microsoft YaHei UI", 9F);
        sub.AutoSize = false;
        sub.SetBounds(24, 60, 452, 50);
        Controls.Add(sub);

        bar = new ProgressBar();
        bar.Style = ProgressBarStyle.Marquee;
        bar.MarqueeAnimationSpeed = 24;
        bar.SetBounds(24, 120, 452, 18);
        Controls.Add(bar);

        // Starting the work on Shown rather than in the constructor means the window handle exists
        // before the worker calls BeginInvoke.
        Shown += delegate { Task.Run(() => Install()); };
    }

    /// <summary>
    /// Marshals both label updates to the UI thread; if BeginInvoke throws, for example once the
    /// handle is gone, the update is dropped.
    /// </summary>
    private void SetText(string text, string subText)
    {
        try
        {
            this.BeginInvoke((Action)delegate
            {
                lab.Text = text;
                sub.Text = subText;
            });
        }
        catch { }
    }

    private void Install()
    {
        try
        {
            bootstrap = Program.FindBootstrap();
            // The bundled installer is preferred and the download is tried only when none is
            // found; the second null check catches a failed download.
            if (bootstrap == null)
            {
                SetText("没有找到自带的 WebView2 安装器，正在从微软官网下载…", "下载完成后会自动安装，不需要你操作。");
                bootstrap = Program.DownloadBootstrap();
            }
            if (bootstrap == null)
            {
                SetText("WebView2 安装器下载失败", "请检查网络，或手动安装微软官方运行时后再打开。");
                try { this.BeginInvoke((Action)delegate { this.DialogResult = DialogResult.Abort; this.Close(); }); } catch { }
                return;
            }

            SetText("正在安装 Microsoft Edge WebView2 运行时…", "安装过程可能需要一点时间，窗口不会关。");
            // This blocks the worker thread, not the UI, for up to five minutes while the marquee
            // keeps animating.
            bool ok = Program.RunWebView2Bootstrap(bootstrap);
            try
            {
                // The outcome is applied on the UI thread; a failure shows the error text and
                // still closes with Abort, so Main shows its warning.
                this.BeginInvoke((Action)delegate
                {
                    if (ok) { this.DialogResult = DialogResult.OK; this.Close(); }
                    else
                    {
                        SetText("WebView2 运行时没有安装成功", "请手动安装微软官方运行时后再打开。");
                        this.DialogResult = DialogResult.Abort;
                        this.Close();
                    }
                });
            }
            catch { }
        }
        catch
        {
            // An unexpected exception in the worker ends the dialog with Abort instead of leaving
            // it open with no way to close it.
            try { this.BeginInvoke((Action)delegate { this.DialogResult = DialogResult.Abort; this.Close(); }); } catch { }
        }
    }

    private static string ProgramFindBootstrap()
    {
        try
        {
            string p = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MicrosoftEdgeWebView2Setup.exe");
            if (File.Exists(p)) return p;
            string p2 = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "tools", "MicrosoftEdgeWebView2Setup.exe");
            if (File.Exists(p2)) return p2;
        }
        catch { }
        return null;
    }

    private static string ProgramDownloadBootstrap()
    {
        try
        {
            string tmp = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebView2Setup.exe");
            using (var wc = new System.Net.WebClient())
            {
                wc.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", tmp);
            }
            return File.Exists(tmp) ? tmp : null;
        }
        catch { return null; }
    }

    private static bool ProgramRunBootstrap(string path)
    {
        try
        {
            var psi = new ProcessStartInfo(path, "/silent /install");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi))
            {
                if (p == null) return false;
                if (!p.WaitForExit(300000)) { try { p.Kill(); } catch { } return false; }
            }
            try
            {
                string v = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                return !String.IsNullOrWhiteSpace(v);
            }
            catch { return false; }
        }
        catch { return false; }
    }
}

/// <summary>
/// Borderless, topmost splash window with rounded corners that plays image frames from the splash
/// folder next to the executable. A 15 ms timer samples a stopwatch, so the frame choice and
/// opacity follow elapsed time, not the number of ticks. A click or the Escape, Enter or Space key
/// ends it early.
/// </summary>
internal class SplashForm : Form
{
    private CoverBox pb;
    private Timer timer;
    private Stopwatch watch;
    private string[] files;
    private int frameCount;
    private Image cur;
    /// <summary>
    /// Screen DPI relative to 96, clamped to at least 1, used to scale the window size and corner
    /// radius.
    /// </summary>
    private float dpiScale = 1f;
    /// <summary>
    /// Timeline in seconds: fade in, show one frame per thirtieth of a second, hold on the last
    /// frame, then fade out.
    /// </summary>
    private float fadeIn = 0.18f;
    private float frameDur = 1f / 30f;
    private float hold = 0.22f;
    private float fadeOut = 0.26f;
    /// <summary>
    /// Set by CloseSplash so that repeated clicks, keys or ticks close the window once.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Index of the frame last loaded; -1 forces frame 0 to load on the first tick.
    /// </summary>
    private int lastIdx = -1;

    public SplashForm()
    {
        watch = Stopwatch.StartNew();

        Text = "TUNE OPTIMIZER 启动";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = Color.FromArgb(9, 22, 45);

        try
        {
            // For example, at 144 DPI the scale is 1.5 and the client area becomes 780x510.
            using (Graphics g = CreateGraphics()) { dpiScale = g.DpiX / 96f; }
        }
        catch { dpiScale = 1f; }
        if (dpiScale < 1f) dpiScale = 1f;

        int w = (int)(520 * dpiScale);
        int h = (int)(340 * dpiScale);
        ClientSize = new Size(w, h);
        var wa = Screen.PrimaryScreen.WorkingArea;
        // Centred in the primary screen's working area, so the area the taskbar takes is left out.
        Location = new Point(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2);

        pb = new CoverBox();
        pb.Dock = DockStyle.Fill;
        Controls.Add(pb);

        try
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                // Four quarter arcs of diameter 2*rad, one per corner going clockwise from the
                // top-left, form the rounded window region; if building it fails, the window stays
                // rectangular.
                int rad = (int)(14 * dpiScale);
                int d = rad * 2;
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(w - d, 0, d, d, 270, 90);
                path.AddArc(w - d, h - d, d, d, 0, 90);
                path.AddArc(0, h - d, d, d, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
        }
        catch { }

        this.Click += delegate { CloseSplash(); };
        // 图片框铺满整个窗口，点击落在它上面
        pb.Click += delegate { CloseSplash(); };
        this.KeyDown += (object s, KeyEventArgs e) => { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) CloseSplash(); };

        try
        {
            string dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "splash");
            if (Directory.Exists(dir)) files = Directory.GetFiles(dir, "*.jpg");
            // Sorting by name, ignoring case, sets the play order, so frame files need names that
            // sort in sequence, such as zero-padded numbers.
            if (files != null) { Array.Sort(files, StringComparer.OrdinalIgnoreCase); frameCount = files.Length; }

            // 可选的启动画面音乐。
            // splash/启动声音.txt 写 off 可以静音；wav 也可以换成你喜欢的声音。
            string wav = Path.Combine(dir, "启动画面声音.wav");
            bool soundOn = true;
            try
            {
                string flagf = Path.Combine(dir, "启动声音.txt");
                // Only the word off, after trimming and ignoring case, mutes the sound; any other
                // content, or a read error, leaves sound on.
                if (File.Exists(flagf)) soundOn = !File.ReadAllText(flagf).Trim().Equals("off", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            if (soundOn && File.Exists(wav))
            {
                var player = new System.Media.SoundPlayer(wav);
                player.Play();   // 独立播放，不影响动画计时
            }
        }
        catch { }

        timer = new Timer();
        timer.Interval = 15;
        timer.Tick += delegate { Tick(); };
        // With fewer than two frames there is nothing to animate, so the timer slows to 500 ms and
        // the window closes on the first tick after 0.6 s, about one second in.
        if (frameCount < 2) timer.Interval = 500;
        timer.Start();
    }

    private void CloseSplash()
    {
        if (closing) return;
        closing = true;
        try { timer.Stop(); } catch { }
        // Stopping the timer first keeps ticks from loading more frames; the last frame loaded is
        // disposed here because the form created it.
        if (cur != null) { try { cur.Dispose(); } catch { } cur = null; }
        Close();
    }

    private void Tick()
    {
        if (closing) return;
        // All timing comes from the stopwatch started in the constructor, so a late tick skips
        // frames instead of slowing playback.
        double t = watch.Elapsed.TotalSeconds;

        // 看不到帧序列；只有 1 帧时启动一会就关
        if (frameCount < 2) { if (t > 0.6) CloseSplash(); return; }

        // Worked example with 10 frames: playEnd = 0.18 + 9/30 = 0.48 s, holdEnd = 0.70 s,
        // fadeEnd = 0.96 s.
        double playEnd = fadeIn + (frameCount - 1) * frameDur;   // 逐帧放完的时刻
        double holdEnd = playEnd + hold;                          // 停留结束
        double fadeEnd = holdEnd + fadeOut;

        int idx;
        if (t < fadeIn)
        {
            // Opacity rises linearly from 0.02 to 1 across fadeIn while frame 0 is shown; at t =
            // 0.09 s it is 0.5.
            Opacity = Math.Max(0.02, t / fadeIn);
            idx = 0;
        }
        else
        {
            idx = (int)Math.Floor((t - fadeIn) / frameDur);
            // Clamping keeps the last frame on screen through the hold and fade-out periods.
            if (idx > frameCount - 1) idx = frameCount - 1;
            if (t < holdEnd)
            {
                Opacity = 1.0;            // 逐帧播放期间保持不透明
            }
            else
            {
                // Fades linearly from 1 to 0 over fadeOut; 0.13 s after holdEnd it is 0.5.
                Opacity = Math.Max(0.0, 1.0 - (t - holdEnd) / fadeOut);
            }
        }

        // 只有在帧号变化时才去加载，别每 15ms 就解码一次
        if (idx != lastIdx)
        {
            lastIdx = idx;
            try
            {
                // The new frame loads before the old one is disposed, so the picture box never
                // holds a freed image. A failed load keeps the previous frame and is not retried,
                // because lastIdx was already updated.
                Image next = Image.FromFile(files[idx]);
                if (cur != null) cur.Dispose();
                cur = next;
                pb.Image = cur;
            }
            catch { }
        }

        // The splash closes once the fade-out ends, which raises FormClosed and so the main form's
        // activation.
        if (t >= fadeEnd) CloseSplash();
    }
}
