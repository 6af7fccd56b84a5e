/*
 * Runs the launcher's Program through its private Main. Each test gets its own temporary
 * directory, used as BaseDir and as the application-data root, with an empty p.dll as the plugin
 * file. Run writes launcher.ini and hooks Application.Idle to record and close every form Main
 * opens, so that Main's message loop returns. The tests then check the engine settings Main left
 * behind, the ini rewritten on disk, the cache folders and the window's own bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using Xunit;

// Program's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DarkOrbitLauncher
{
    public class LauncherTests
    {
        /// <summary>
        /// Reaches the private static Main and LoadConfig, and the protected instance OnMouseDown.
        /// </summary>
        static readonly BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// dir ends in "/" so file names are simply appended to it. cache is set in the constructor
        /// because a field initializer cannot read dir.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/", cache;
        /// <summary>
        /// Holds the engine state seen while a window was open; after Main returns the engine has
        /// already been shut down.
        /// </summary>
        bool engineRan;

        public LauncherTests()
        {
            // The cache is expected under dir, which is the application-data root via
            // XDG_DATA_HOME below.
            cache = dir + "QuavaLor/cache";
            Directory.CreateDirectory(dir);
            // An empty file is enough for flash=p.dll to pass the plugin check.
            File.WriteAllText(dir + "p.dll", "");
            Program.BaseDir = dir;
            // Mono takes LocalApplicationData from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }

        // Runs Main on this ini and closes each window it opens once idle; returns those windows.
        List<Form> Run(params string[] ini)
        {
            File.WriteAllLines(dir + "launcher.ini", ini);
            // Clears state left by an earlier Run, so Settings stays null unless this run
            // initializes the engine.
            Program.Config.Clear();
            Cef.Settings = null;
            List<Form> seen = new List<Form>();
            EventHandler idle = (s, e) => {
                // ToList copies the list before Close changes OpenForms; Except(seen) makes sure a
                // form seen on an earlier idle is not handled again.
                foreach (Form f in Application.OpenForms.Cast<Form>().Except(seen).ToList()) {
                    seen.Add(f);
                    engineRan = Cef.IsInitialized;
                    f.Close();
                }
            };
            Application.Idle += idle;
            // The finally block unhooks the handler even when Main throws, so it cannot touch
            // later tests.
            try { typeof(Program).GetMethod("Main", Hidden).Invoke(null, null); } finally { Application.Idle -= idle; }
            return seen;
        }

        [Fact]
        public void StartOpensTheIniUrlOnTheEngineItSetUp()
        {
            // Two runs in one test: the second also shows that no setting carries over from the
            // first.
            foreach (string keskin in new[] { "1", "0" }) {
                MainForm form = Assert.IsType<MainForm>(Assert.Single(Run("url=http://localhost/portal", "flash=p.dll", "flashversion=31.0.0.1", "keskin=" + keskin)));
                Assert.Equal("http://localhost/portal", form.browser.Address);
                Assert.True(engineRan);
                Assert.False(Cef.IsInitialized);
                Assert.Equal(cache, Cef.Settings.CachePath);
                Assert.Equal("tr", Cef.Settings.Locale);
                Assert.EndsWith("NovaDev/" + Program.DeviceId(), Cef.Settings.UserAgent);
                IDictionary<string, string> args = Cef.Settings.CefCommandLineArgs;
                Assert.Equal(dir + "p.dll", args["ppapi-flash-path"]);
                Assert.Equal("31.0.0.1", args["ppapi-flash-version"]);
                // The scale-factor switch is present only when keskin is 1.
                Assert.Equal(keskin == "1", args.ContainsKey("force-device-scale-factor"));
            }
        }

        [Fact]
        public void MissingPluginShowsTheErrorAndStartsNothing()
        {
            // With the plugin absent, only a non-main window opens, and Settings stays null
            // because the engine was never initialized.
            Form box = Assert.Single(Run("flash=yok.dll"));
            Assert.IsNotType<MainForm>(box);
            Assert.Equal("QuavaLor", box.Text);
            Assert.Null(Cef.Settings);
        }

        [Fact]
        public void OldAddressIsReplacedInMemoryAndOnEveryIniLine()
        {
            // Both url lines are rewritten, whatever their case or spacing around "=", while the
            // comment and flash lines are kept.
            MainForm form = (MainForm)Assert.Single(Run("; eski", "url=http://203.0.113.10/oyun", "flash=p.dll", "URL = http://203.0.113.10/"));
            Assert.Equal("http://game-portal.example/", form.browser.Address);
            Assert.Equal(new[] { "; eski", "url=http://game-portal.example/", "flash=p.dll", "url=http://game-portal.example/" }, File.ReadAllLines(dir + "launcher.ini"));
        }

        [Fact]
        public void NewVersionClearsEveryCacheTheSameOnlyGpuCache()
        {
            // The first run finds no version file, deletes all three folders and writes
            // Program.Version; the second run, at the same version, deletes only GPUCache.
            string[] dirs = { "Cache", "Code Cache", "GPUCache" };
            foreach (string d in dirs) Directory.CreateDirectory(Path.Combine(cache, d));
            Run("flash=p.dll");
            Assert.DoesNotContain(dirs, d => Directory.Exists(Path.Combine(cache, d)));
            Assert.Equal(Program.Version, File.ReadAllText(Path.Combine(cache, "nv_surum.txt")));
            foreach (string d in dirs) Directory.CreateDirectory(Path.Combine(cache, d));
            Run("flash=p.dll");
            Assert.Equal(new[] { true, true, false }, dirs.Select(d => Directory.Exists(Path.Combine(cache, d))));
        }

        [Fact]
        public void IniSkipsCommentsAndBareLinesFallsBackOnBlanksLastKeyWins()
        {
            // The two comment lines, "title" (no "=") and "=c" are skipped. Title and TITLE share
            // one key, so the last value "e" wins, giving 2 keys. The url value is only spaces, so
            // Get falls back to "x".
            File.WriteAllLines(dir + "launcher.ini", new[] { "# title=a", "; title=b", "title", "=c", "Title=d", "TITLE=e", "url=  " });
            Program.Config.Clear();
            typeof(Program).GetMethod("LoadConfig", Hidden).Invoke(null, null);
            Assert.Equal(2, Program.Config.Count);
            Assert.Equal("e", Program.Get("title", "x"));
            Assert.Equal("x", Program.Get("url", "x"));
        }

        [Fact]
        public void DeviceIdIsTheSame32LowercaseHex()
        {
            Assert.Matches("^[0-9a-f]{32}$", Program.DeviceId());
            Assert.Equal(Program.DeviceId(), Program.DeviceId());
        }

        [Fact]
        public void WindowDragsOnItsBarResizesAndClosesOnItsButton()
        {
            MainForm form = new MainForm("http://localhost/");
            form.Show();
            // Simulates a left press on the bar.
            typeof(Control).GetMethod("OnMouseDown", Hidden).Invoke(form.bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            form.Size = new Size(640, 480);
            // The window is borderless and the browser fills the client area, so the browser's
            // width equals the window's 640.
            Assert.Equal(640, form.browser.Width);
            ((Button)form.bar.Controls[2]).PerformClick();
            Assert.True(form.IsDisposed);
        }
    }
}
