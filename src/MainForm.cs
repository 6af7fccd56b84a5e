/*
 * Builds the launcher's borderless main window. A browser control fills the client area below a
 * custom title bar. The bar paints the title and version, starts a window drag on a left press,
 * and holds the minimize, maximize/restore and close buttons. Each time the window's size changes,
 * the browser's native window handle and new size are passed to Program.Rescale, but only once the
 * browser is initialized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace DarkOrbitLauncher
{
    class MainForm : Form
    {
        /// <summary>
        /// Read by the tests for its Address and Width.
        /// </summary>
        internal readonly ChromiumWebBrowser browser;
        internal readonly Panel bar;

        public MainForm(string url)
        {
            Text = Program.Title;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Program.Bg;
            ForeColor = Program.Text;
            // Setting Size here already raises OnSizeChanged while browser is still null, which is
            // why that override checks for null.
            Size = new Size(Program.S(1280), Program.S(800));

            browser = new ChromiumWebBrowser(url) { Dock = DockStyle.Fill };
            bar = new Panel { Dock = DockStyle.Top, Height = Program.S(32), BackColor = Program.Bar };
            // A borderless window has no caption, so the bar draws the title and is the drag handle.
            bar.Paint += (s, e) => TextRenderer.DrawText(e.Graphics, Program.Title + "  " + Program.Version, Font, new Point(Program.S(10), Program.S(9)), Program.Text);
            bar.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Program.DragWindow(this); };
            // The last one added docks outermost.
            bar.Controls.Add(BarButton("_", Program.Hover, (s, e) => WindowState = FormWindowState.Minimized));
            // From Maximized this restores to Normal; from any other state it maximizes.
            bar.Controls.Add(BarButton("□", Program.Hover, (s, e) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized));
            bar.Controls.Add(BarButton("X", Program.Accent, (s, e) => Close()));

            // The browser is added first, so it fills only the space left by the bar and the
            // one-pixel line under it.
            Controls.Add(browser);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Program.Line });
            Controls.Add(bar);
        }

        /// <summary>
        /// Returns a flat, borderless button docked to the right. Its hover colour is given per
        /// button, while the pressed colour is shared by all of them; TabStop false keeps the Tab
        /// key from landing on it.
        /// </summary>
        Button BarButton(string glyph, Color hover, EventHandler click)
        {
            Button b = new Button { Text = glyph, Dock = DockStyle.Right, Width = Program.S(46), FlatStyle = FlatStyle.Flat, TabStop = false };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = hover;
            b.FlatAppearance.MouseDownBackColor = Program.AccentDark;
            b.Click += click;
            return b;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Maximize and restore land here too; the engine's window does not follow by itself.
            if (browser != null && browser.IsBrowserInitialized)
                Program.Rescale(browser.GetBrowser().GetHost().GetWindowHandle(), browser.Width, browser.Height);
        }
    }
}
