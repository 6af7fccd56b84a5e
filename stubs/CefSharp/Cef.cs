// Stand-in for the CefSharp 84 engine, which can't be had here: the members the launcher calls,
// under their real names. It keeps its settings; its browser draws its address and user agent.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CefSharp
{
    public enum LogSeverity { Warning }

    public interface IBrowserProcessHandler { }

    public interface IBrowser { IBrowserHost GetHost(); }

    public interface IBrowserHost { IntPtr GetWindowHandle(); }

    public abstract class CefSettingsBase
    {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string Locale { get; set; }
        public string UserAgent { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        // Kept after Shutdown, so that what the engine was started with can be seen.
        public static CefSettingsBase Settings;
        public static bool IsInitialized { get; private set; }

        public static void EnableHighDPISupport() { }

        public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            Settings = settings;
            return IsInitialized = true;
        }

        public static void Shutdown() { IsInitialized = false; }
    }
}

namespace CefSharp.WinForms
{
    public class CefSettings : CefSettingsBase { }

    public class ChromiumWebBrowser : Control, IBrowser, IBrowserHost
    {
        public string Address { get; private set; }

        public ChromiumWebBrowser(string address) { Address = address; }

        public bool IsBrowserInitialized { get { return IsHandleCreated; } }

        public IBrowser GetBrowser() { return this; }

        IBrowserHost IBrowser.GetHost() { return this; }

        // The page is drawn on the control itself, so its window is the browser's.
        IntPtr IBrowserHost.GetWindowHandle() { return Handle; }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Address + "\n" + Cef.Settings?.UserAgent, Font, ClientRectangle, ForeColor);
        }
    }
}
