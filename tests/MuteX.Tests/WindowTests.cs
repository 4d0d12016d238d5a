/*
 * Tests the control panel's windows in two ways. Two tests start the panel as a separate process
 * and drive it through xdotool: they wait for windows by title, send keys and clicks, and check
 * that the process exits. The other two build MainForm and LoginForm in-process and read control
 * text by control name or by private field.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MuteXControlPanel;
using Xunit;

namespace MuteX.Tests
{
    /// <summary>The windows, under Xvfb: the start as a process, and the rest behind the licence check.</summary>
    public class WindowTests : Machine
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this address is set before every test
        /// runs.
        /// </summary>
        public WindowTests() { LicenseApi.BaseUrl = "http://127.0.0.1:1/api/"; }

        /// <summary>Runs xdotool; Mono names each control's X window after its text.</summary>
        static string X(string args)
        {
            // Standard output is read to the end before WaitForExit, so the wait cannot block on a
            // full output pipe. Trim removes xdotool's trailing newline.
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o.Trim();
            }
        }

        /// <summary>
        /// The name is an xdotool regular expression. Anchored patterns such as "^Exit$" match only
        /// that exact title, while "Licence Key" matches any title that contains it.
        /// </summary>
        static string WaitFor(string name)
        {
            // There are 100 tries 200 ms apart, so a window has about 20 seconds to appear before
            // the test fails.
            for (int i = 0; i < 100; i++)
            {
                string w = X("search --name \"" + name + "\"");
                // A search prints one window id per line, and only the first id is used.
                if (w.Length > 0) return w.Split('\n')[0];
                System.Threading.Thread.Sleep(200);
            }
            throw new Exception("no window named " + name);
        }

        [Fact]
        public void TheStartAsksForAKeyAndClosingItEndsTheProgram()
        {
            using (var server = new StandInServer())
            using (Process p = StartPanel(server.Url))
            {
                WaitFor("Licence Key");
                WaitFor("^Activate$");
                X("key Return");
                WaitFor("^Enter the licence key you were given.$");
                X("type abcd-efgh-1234");
                X("key Return");
                WaitFor("^That licence key was not recognised. Check it and try again.$");
                // The id that WaitFor returns is the target window, and the click lands 10 pixels
                // right of and below its corner.
                X("mousemove --window " + WaitFor("^Exit$") + " 10 10 click 1");
                // WaitForExit returns false after 20 seconds, which fails the assertion.
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void ClassicUiReachesTheSameDialog()
        {
            using (Process p = StartPanel(null, "--classic-ui"))
            {
                WaitFor("Licence Key");
                X("mousemove --window " + WaitFor("^Exit$") + " 10 10 click 1");
                Assert.True(p.WaitForExit(20000));
            }
        }

        static T Find<T>(Control owner, string name) where T : Control
        {
            // Find searches all nested controls, and Single throws on zero or several matches, so
            // a duplicated name also fails the test.
            return (T)owner.Controls.Find(name, true).Single();
        }

        [Fact]
        public void MainFormShowsEachPage()
        {
            string mic = Microphone("Test Headset", 48000, false, false, false);

            using (var f = new MainForm("seat-7", Licensing.LoadBundle()))
            {
                f.Show();
                // Lets queued window messages run after Show, before the labels are read.
                Application.DoEvents();
                Assert.StartsWith("Not installed", Find<Label>(f, "lblDriver").Text);
                Assert.Contains(mic + " — connected, not set up for noise cancellation, 48000 Hz.", Find<Label>(f, "lblMics").Text);
                Assert.Equal("seat-7", Find<Label>(f, "lblSeat").Text);

                var tabs = Find<TabControl>(f, "tabs");
                tabs.SelectedIndex = 1;
                // Each findings row holds its title in its first child control.
                var titles = Find<FlowLayoutPanel>(f, "pnlFindings").Controls.Cast<Control>()
                    .Select(row => row.Controls[0].Text).ToList();
                Assert.Contains("[FAIL]  Noise cancellation is NOT installed", titles);
                Assert.Contains("[FAIL]  \"" + mic + "\" is not set up for noise cancellation", titles);
                Assert.Equal("Install now", Find<Button>(f, "btnFix0").Text);

                tabs.SelectedIndex = 2;
                Assert.Equal("Enter your licence key", Find<Label>(f, "lblHeadline").Text);
                Assert.Equal("Licence key: (none)", Find<Label>(f, "lblKey").Text);
                Assert.False(Find<Button>(f, "btnRemove").Enabled);
            }
        }

        [Fact]
        public void LoginFormWithNoUsableSeatFileOffersOnlyExit()
        {
            using (var f = new LoginForm(Licensing.LoadBundle()))
            {
                f.Show();
                Func<string, Control> field = n => (Control)typeof(LoginForm).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Assert.False(field("_txtId").Enabled);
                Assert.False(field("_btnSignIn").Enabled);
                Assert.Equal(@"No seat file was found at C:\ProgramData\MuteX\seats.dat.", field("_lblError").Text);
            }
        }
    }
}
