/*
 * UI tests for FormMain run against an X display through Xlib and XTest calls, so real mouse and
 * keyboard input reaches the form. One test toggles the emergency-mode checkbox and checks that
 * the port and speed choices appear, get their defaults, and that the window grows and then
 * shrinks back to its exact height. The other fakes Ctrl plus a right double-click on the reader
 * picture and waits until the hidden log box shows a freshly written log line.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace ReaderUpdater.Tests
{
    public class FormMainTests
    {
        /// <summary>
        /// Fake key events take keycodes, not keysyms, so XKeysymToKeycode is needed to turn a
        /// keysym into this display's keycode.
        /// </summary>
        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")]
        private static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")]
        private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, IntPtr delay);
        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, IntPtr delay);
        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, IntPtr delay);

        [Fact]
        public void EmergencyModeShowsPortAndSpeedAndGrowsWindow()
        {
            using (var form = new FormMain())
            {
                form.Show();
                var emergency = (CheckBox)form.Controls.Find("CheckBoxUseEmergencyMode", false)[0];
                var ports = (ComboBox)form.Controls.Find("ComboBoxPorts", false)[0];
                var speeds = (ComboBox)form.Controls.Find("ComboBoxBaudRate", false)[0];
                // Measured before emergency mode is turned on, so it can be compared after the
                // mode is turned off again.
                int normalHeight = form.Height;
                Assert.Equal("Reader Updater 2013-11-19", form.Text);
                Assert.False(ports.Visible);

                emergency.Checked = true;
                Assert.True(ports.Visible && speeds.Visible);
                Assert.Equal("19200", speeds.SelectedItem);
                // The last port in the list is expected to be preselected.
                Assert.Equal(ports.Items.Count - 1, ports.SelectedIndex);
                Assert.True(form.Height > normalHeight);

                emergency.Checked = false;
                Assert.False(ports.Visible || speeds.Visible);
                Assert.Equal(normalHeight, form.Height);
            }
        }

        [Fact]
        public void CtrlRightDoubleClickOnPictureShowsLog()
        {
            using (var form = new FormMain())
            {
                form.Show();
                // The condition never holds, so this only lets the form process its messages,
                // giving it time to show before its screen position is read.
                StandIns.PumpUntil(() => false, 1);
                Control picture = form.Controls.Find("pictureBoxReader", false)[0];
                var logBox = (TextBox)form.Controls.Find("textBoxLog", false)[0];
                Point target = picture.PointToScreen(new Point(10, 10));

                // Ctrl is held down while the right button is double-clicked on the picture.
                IntPtr display = XOpenDisplay(IntPtr.Zero);
                uint control = XKeysymToKeycode(display, (IntPtr)0xffe3);
                XTestFakeMotionEvent(display, -1, target.X, target.Y, IntPtr.Zero);
                XTestFakeKeyEvent(display, control, true, IntPtr.Zero);
                XFlush(display);
                // Gives the window time to register Ctrl as held before the clicks arrive.
                StandIns.PumpUntil(() => false, 1);
                // Events alternate press and release (i = 0 press, 1 release, 2 press, 3 release),
                // making one double-click of button 3.
                for (int i = 0; i < 4; i++)
                {
                    XTestFakeButtonEvent(display, 3, i % 2 == 0, IntPtr.Zero);
                }
                XFlush(display);

                // Written after the double-click, so the text can only appear if the log box shows
                // new entries once it is open.
                Log.Write("Shown in the log box.");
                StandIns.PumpUntil(() => logBox.Visible && logBox.Text.Contains("Shown in the log box."), 3);
                // Ctrl is released before the display is closed, so the key is not left held on
                // the X server.
                XTestFakeKeyEvent(display, control, false, IntPtr.Zero);
                XCloseDisplay(display);
                Assert.True(logBox.Visible && logBox.Height > 100);
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
                Assert.Contains("Shown in the log box.", logBox.Text);
            }
        }
    }
}
