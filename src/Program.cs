/*
 * Launcher entry point that reads key=value settings from launcher.ini beside the executable and
 * checks for the Flash plugin DLL. It then clears parts of a per-user browser cache based on a
 * stored version stamp, starts CefSharp with that plugin, and runs MainForm on the configured URL
 * until it closes, then shuts CEF down. Config is the shared settings map: LoadConfig fills it
 * once at start, Get reads it with defaults, and SetIni updates both the map and the file. Static
 * helpers for DPI scaling, child-window resizing and borderless dragging are exposed for the UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Win32;

namespace DarkOrbitLauncher
{
    static class Program
    {
        /// <summary>
        /// Keys are case-insensitive, so "URL" and "url" are one entry, and a later duplicate line
        /// in the ini overwrites an earlier one.
        /// </summary>
        public static Dictionary<string, string> Config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static String BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        public static String Title = "QuavaLor";
        public const string Version = "1.6.0";
        public static readonly Color Bg = Color.FromArgb(10, 10, 13), Bar = Color.FromArgb(14, 14, 18),
                    Line = Color.FromArgb(44, 44, 52), Text = Color.FromArgb(200, 200, 208),
                    Accent = Color.FromArgb(229, 72, 77), AccentDark = Color.FromArgb(70, 18, 24),
                    Hover = Color.FromArgb(34, 22, 26);

        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Zero means not yet measured; Dpi fills it lazily on first read.
        /// </summary>
        static float dpiScale = 0f;
        public static float Dpi {
            get {
                // The DPI is read once from a desktop Graphics, so 144 DPI gives 1.5. Anything
                // below 96 is clamped to 1, and any failure also falls back to 1.
                if (dpiScale <= 0f) {
                    try {
                        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                            dpiScale = Math.Max(1f, g.DpiX / 96f);
                    } catch { dpiScale = 1f; }
                }
                return dpiScale;
            }
        }
        /// <summary>
        /// Converts a 96-DPI design size to device pixels: at scale 1.5, S(10) gives 15. At 1.25 it
        /// gives 12.5, which Math.Round's default to-even rounding turns into 12.
        /// </summary>
        public static int S(int px) { return (int)Math.Round(px * Dpi); }

        /// <summary>
        /// The first call sets a size one pixel smaller, so the second call is always a real change
        /// and the child gets a resize even when w×h equals its current size. Flags 0x0214 are
        /// SWP_NOZORDER, SWP_NOACTIVATE and SWP_NOOWNERZORDER. Sizes of 2 or less are ignored.
        /// </summary>
        public static void Rescale(IntPtr child, int w, int h)
        {
            if (child == IntPtr.Zero || w <= 2 || h <= 2) return;
            SetWindowPos(child, IntPtr.Zero, 0, 0, w - 1, h - 1, 0x0214);
            SetWindowPos(child, IntPtr.Zero, 0, 0, w, h, 0x0214);
        }

        [STAThread]
        static void Main()
        {
            LoadConfig();
            // This has to follow LoadConfig, since Get only sees what LoadConfig put into Config.
            Title = Get("title", "QuavaLor");
            // A URL containing this host is replaced in memory and written back to the ini. A
            // write failure is ignored, so start-up continues with the in-memory value.
            if (Get("url", "").IndexOf("203.0.113.10", StringComparison.OrdinalIgnoreCase) >= 0) {
                Config["url"] = "http://game-portal.example/";
                try { SetIni("url", "http://game-portal.example/"); } catch { }
            }

            // A relative path is resolved against the executable folder, while an absolute path
            // from the ini is kept by Path.Combine.
            string flash = Path.GetFullPath(Path.Combine(BaseDir, Get("flash", "flash\\pepflashplayer.dll")));
            if (!File.Exists(flash)) {
                MessageBox.Show("Flash eklentisi bulunamadi:\n" + flash, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaLor", "cache");
            Directory.CreateDirectory(cache);

            // nv_surum.txt holds the Version that last used this cache. On a match, only GPUCache
            // is deleted. If the versions differ or the file is missing, the HTTP and code caches
            // go too. Deletion errors are swallowed.
            string sf = Path.Combine(cache, "nv_surum.txt"), seen = "";
            try { if (File.Exists(sf)) seen = File.ReadAllText(sf).Trim(); } catch { }
            foreach (string dir in (seen == Version ? new[] { "GPUCache" } : new[] { "Cache", "Code Cache", "GPUCache" })) {
                try { string p = Path.Combine(cache, dir); if (Directory.Exists(p)) Directory.Delete(p, true); } catch { }
            }
            // The stamp is written after clearing, so the next start with the same Version clears
            // only GPUCache.
            try { File.WriteAllText(sf, Version); } catch { }

            // The user agent carries the DeviceId hash, and session cookies persist in the cache
            // folder across runs.
            CefSettings s = new CefSettings {
                CachePath = cache, PersistSessionCookies = true, LogSeverity = LogSeverity.Warning,
                LogFile = Path.Combine(BaseDir, "launcher.log"), Locale = "tr",
                UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win32) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/84.0.4147.105 Safari/537.36 DOLauncher/2.0 NovaDev/" + DeviceId()
            };
            s.CefCommandLineArgs.Add("ppapi-flash-path", flash);
            s.CefCommandLineArgs.Add("ppapi-flash-version", Get("flashversion", "32.0.0.0"));
            s.CefCommandLineArgs.Add("enable-system-flash", "0");
            Cef.EnableHighDPISupport();
            // "keskin" defaults to "1", which forces CEF's device scale factor to 1. Any other
            // value leaves scaling to the system DPI.
            if (Get("keskin", "1") == "1")
                s.CefCommandLineArgs.Add("force-device-scale-factor", "1");

            if (!Cef.Initialize(s, true, (IBrowserProcessHandler)null)) {
                MessageBox.Show("Tarayici motoru baslatilamadi. Visual C++ 2015-2019 (x86) kurulu mu?", Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(Get("url", "http://localhost/")));
            // This runs only after Application.Run returns, once the main form has closed.
            Cef.Shutdown();
        }

        /// <summary>
        /// Returns 32 lowercase hex characters: the first 16 bytes of a SHA-256 over a fixed prefix
        /// plus the registry MachineGuid. If the GUID is missing or unreadable, machine name,
        /// processor count and OS version joined by "|" are hashed instead.
        /// </summary>
        public static string DeviceId()
        {
            string raw = "";
            try {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    raw = c?.GetValue("MachineGuid") as string ?? "";
            } catch { }
            if (string.IsNullOrEmpty(raw))
                raw = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.VersionString;
            using (SHA256 h = SHA256.Create()) {
                byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes("QuavaLor-PC-v1|" + raw));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 16; i++) sb.Append(b[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A key that is absent, empty or whitespace-only yields def, so an ini line "url=" still
        /// gives the default.
        /// </summary>
        public static string Get(string key, string def)
        {
            string v;
            return Config.TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : def;
        }

        /// <summary>
        /// Every ini line whose key matches case-insensitively is replaced by key=value, and the
        /// pair is appended if none matched. Other lines are kept. File errors are swallowed,
        /// leaving only the in-memory change.
        /// </summary>
        public static void SetIni(string key, string value)
        {
            Config[key] = value;
            try {
                string path = Path.Combine(BaseDir, "launcher.ini");
                List<string> lines = File.Exists(path)
                    ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                bool done = false;
                for (int i = 0; i < lines.Count; i++) {
                    string line = lines[i].Trim();
                    int e = line.IndexOf('=');
                    if (e > 0 && string.Equals(line.Substring(0, e).Trim(), key, StringComparison.OrdinalIgnoreCase)) {
                        lines[i] = key + "=" + value;
                        done = true;
                    }
                }
                if (!done) lines.Add(key + "=" + value);
                File.WriteAllLines(path, lines);
            } catch { }
        }

        /// <summary>
        /// Blank lines, lines starting with ";" or "#", and lines without a key before "=" are
        /// skipped. The value is everything after the first "=", so "url=a=b" stores "a=b".
        /// </summary>
        static void LoadConfig()
        {
            string path = Path.Combine(BaseDir, "launcher.ini");
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path)) {
                string l = line.Trim();
                if (l.Length == 0 || l.StartsWith(";") || l.StartsWith("#")) continue;
                int eq = l.IndexOf('=');
                if (eq > 0) Config[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION after releasing capture makes Windows treat the
        /// press as a title-bar drag. It is meant for a left-button mouse-down handler.
        /// </summary>
        public static void DragWindow(Form f)
        {
            ReleaseCapture();
            SendMessage(f.Handle, 0xA1, 0x2, 0);
        }
    }
}
