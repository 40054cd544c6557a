/*
 * Exercises the launcher both as a separate process and in-process. Each process test copies the
 * built program into a fresh temp folder, lets the test reshape that folder (adding splash frames,
 * moving or deleting the installer), runs it under mono, then polls the X server's window titles
 * until only the expected ones remain. RunApp owns the process and the folder, and in its finally
 * block it kills the process, waits for the windows to go and deletes the folder, so the next test
 * starts with an empty screen. The in-process tests call Program.Main, SplashForm and MainForm
 * directly, using reflection where a member is non-public.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// 所有窗口都在同一个 X 显示上，测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    /// <summary>
    /// All three titles share one prefix, and Windows() captures any title that starts with it, so
    /// Only() must compare whole lists to tell them apart.
    /// </summary>
    private const string Main = "TUNE OPTIMIZER";
    private const string Splash = "TUNE OPTIMIZER 启动";
    private const string Warning = "TUNE OPTIMIZER 运行环境";

    // Copies the built program to a temp folder, lets the test arrange it, then runs it there
    // under mono with its own HOME and the download proxy pointed at a closed port.
    private static void RunApp(Action<string> arrange, Action<string> check)
    {
        // 先让本进程已关闭的窗口真正从 X 服务器上销毁
        Application.DoEvents();
        // The GUID keeps runs apart, and root holds both the program copy and HOME, so one delete
        // clears both.
        string root = Path.Combine(Path.GetTempPath(), "tune-" + Guid.NewGuid().ToString("N"));
        string app = Path.Combine(root, "app"), home = Path.Combine(root, "home");
        Directory.CreateDirectory(Path.Combine(app, "web"));
        Directory.CreateDirectory(home);
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        // Only these four files are copied, so a splash or tools folder exists only if arrange
        // creates it.
        foreach (string f in new[] { "TuneOptimizer.exe", "WebView2.dll", "MicrosoftEdgeWebView2Setup.exe", Path.Combine("web", "index.html") })
            File.Copy(Path.Combine(bin, f), Path.Combine(app, f));
        arrange(app);

        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "TuneOptimizer.exe") + "\"") { UseShellExecute = false };
        // With HOME replaced and XDG_DATA_HOME removed, Mono resolves LocalApplicationData to
        // home/.local/share. The runtime's version file and the startup log read at the end of the
        // first test both land there.
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables["http_proxy"] = psi.EnvironmentVariables["https_proxy"] = "http://127.0.0.1:9";
        var p = Process.Start(psi);
        try { check(home); }
        finally
        {
            try { p.Kill(); p.WaitForExit(5000); } catch { }
            // The result is ignored, so a window that lingers past 5 s only delays the folder
            // delete.
            WaitFor(() => Windows().Length == 0, 5);
            try { Directory.Delete(root, true); } catch { }
        }
    }

    // Titles of the program's open windows, as the X server lists them.
    private static string[] Windows()
    {
        var psi = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        // This makes xwininfo print titles as UTF-8, matching StandardOutputEncoding, so the
        // Chinese suffixes can equal the constants.
        psi.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
        using (var p = Process.Start(psi))
        {
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // xwininfo quotes each window name. A line holding "TUNE OPTIMIZER 启动" yields that
            // title without the quotes.
            return Regex.Matches(o, "\"(TUNE OPTIMIZER[^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }
    }

    private static bool WaitFor(Func<bool> cond, double seconds)
    {
        var w = Stopwatch.StartNew();
        // The loop polls every 50 ms. A last check after the deadline still counts a condition
        // that becomes true right at the limit.
        while (w.Elapsed.TotalSeconds < seconds) { if (cond()) return true; Thread.Sleep(50); }
        return cond();
    }

    private static bool Only(string title)
    {
        // Fails for [Main, Splash] and also for two Main windows.
        return Windows().SequenceEqual(new[] { title });
    }

    private static void Raise(Control c, string method, EventArgs e)
    {
        // The lookup finds the protected On* method on Control, and the call dispatches virtually
        // to any override, so an event fires without real input.
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
    }

    [Fact]
    public void StartLogsInstallsBundledRuntimeAndEndsWithMainWindowOnly()
    {
        RunApp(app => { }, home =>
        {
            Assert.True(WaitFor(() => Only(Main), 30), string.Join(", ", Windows()));
            // The wait and second check catch a window that appears after Main was first alone.
            Thread.Sleep(1000);
            Assert.True(Only(Main), string.Join(", ", Windows()));
            Assert.Contains(" Main start", File.ReadAllText(Path.Combine(home, ".local", "share", "TUNE_WebView2", "启动日志.txt")));
        });
    }

    [Fact]
    public void SplashPlaysFramesAndClosesByItselfWhileMainWindowStays()
    {
        RunApp(app =>
        {
            Directory.CreateDirectory(Path.Combine(app, "splash"));
            // Writes twenty blank frames named f00 to f19, enough for the splash to play more than
            // one.
            for (int i = 0; i < 20; i++)
                using (var b = new Bitmap(64, 40)) b.Save(Path.Combine(app, "splash", "f" + i.ToString("00") + ".jpg"), ImageFormat.Jpeg);
        }, home =>
        {
            Assert.True(WaitFor(() => Windows().Contains(Splash), 30), string.Join(", ", Windows()));
            Assert.True(WaitFor(() => Only(Main), 5), string.Join(", ", Windows()));
        });
    }

    [Fact]
    public void InstallerInToolsFolderInstallsRuntimeAndMainWindowOpens()
    {
        RunApp(app =>
        {
            Directory.CreateDirectory(Path.Combine(app, "tools"));
            File.Move(Path.Combine(app, "MicrosoftEdgeWebView2Setup.exe"), Path.Combine(app, "tools", "MicrosoftEdgeWebView2Setup.exe"));
        }, home => Assert.True(WaitFor(() => Only(Main), 30), string.Join(", ", Windows())));
    }

    [Fact]
    public void NoInstallerAndFailedDownloadShowsWarningAndNoMainWindow()
    {
        // With no bundled installer and downloads routed to the dead proxy, the warning must be
        // the only window.
        RunApp(app => File.Delete(Path.Combine(app, "MicrosoftEdgeWebView2Setup.exe")), home =>
        {
            Assert.True(WaitFor(() => Only(Warning), 30), string.Join(", ", Windows()));
            Thread.Sleep(1000);
            Assert.True(Only(Warning), string.Join(", ", Windows()));
        });
    }

    [Fact]
    public void SecondInstanceReturnsWithoutWindow()
    {
        bool createdNew;
        // Holding the named mutex first makes the in-process Main meet an existing owner.
        // createdNew false would mean another launcher already holds it.
        using (var held = new Mutex(true, "TUNE_Optimizer_WebView2_SingleInstance", out createdNew))
        {
            Assert.True(createdNew);
            var w = Stopwatch.StartNew();
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.True(w.Elapsed.TotalSeconds < 5);
            Assert.Empty(Application.OpenForms);
            held.ReleaseMutex();
        }
    }

    [Fact]
    public void SplashClosesOnClickEscEnterSpaceButNotOtherKeys()
    {
        // Keys.A is the control case: for it, IsDisposed must stay false.
        foreach (Keys k in new[] { Keys.Escape, Keys.Return, Keys.Space, Keys.A })
            using (var s = new SplashForm())
            {
                s.Show();
                Raise(s, "OnKeyDown", new KeyEventArgs(k));
                Assert.Equal(k != Keys.A, s.IsDisposed);
            }
        using (var s = new SplashForm())
        {
            s.Show();
            Raise(s.Controls[0], "OnClick", EventArgs.Empty);
            Assert.True(s.IsDisposed);
        }
    }

    [Fact]
    public void SplashWithFewerThanTwoFramesClosesAfterSixTenthsOfASecond()
    {
        var w = Stopwatch.StartNew();
        // Application.Run blocks until the splash closes, so the elapsed time is its lifetime.
        Application.Run(new SplashForm());
        Assert.InRange(w.Elapsed.TotalSeconds, 0.6, 3.0);
    }

    [Fact]
    public void MainWindowStaysTransparentUntilActivatedAfterSplash()
    {
        // With true, the form must stay at opacity 0 when shown, reaching 1 only through
        // ActivateAfterSplash.
        using (var m = new MainForm(true))
        {
            m.Show();
            Assert.Equal(0.0, m.Opacity);
            m.ActivateAfterSplash();
            Assert.Equal(1.0, m.Opacity);
        }
    }
}
