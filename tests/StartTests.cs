// J1 and J2: the window starts, falls back to the classic screen, and a second launch hands its
// --open file to the running window through the single-instance gate.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    /// <summary>
    /// Both tests drive a real MainForm on the shared UI thread that Ui provides, and they read its
    /// private controls by field name, so renaming those fields breaks these tests.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartFallsBackToClassicScreen()
        {
            Ui.Run(() =>
            {
                using (var form = new MainForm())
                {
                    // With all three flags false, the test expects the window to offer a button
                    // with this exact text while the generate button stays hidden until that
                    // button is clicked.
                    form.EnableWebStudio(false, false, false);
                    form.Show();
                    Button proceed = null;
                    // Assigning inside the lambda keeps the found button for the click below, and
                    // Pump keeps polling until it both exists and is visible.
                    Ui.Pump(() => (proceed = Ui.ButtonNamed(form, "기존 화면으로 계속")) != null && proceed.Visible);
                    Assert.False(Ui.Field<Button>(form, "generate").Visible);
                    proceed.PerformClick();
                    Ui.Pump(() => Ui.Field<Button>(form, "generate").Visible);
                    Assert.True(Ui.Field<TextBox>(form, "link").Visible);
                }
            });
        }

        [Fact]
        public void SecondLaunchHandsOpenFileToRunningWindow()
        {
            // A new GUID in the file name keeps each run's draft file separate from earlier runs
            // in the shared temp folder.
            string file = Path.Combine(Path.GetTempPath(), "draft-" + Guid.NewGuid().ToString("N") + ".json");
            Logic.Save(file, new Draft { link = "https://link.coupang.com/a/abc123", product = "서랍 칸막이 12개", body = "본문", linkReply = "", conversationReply = "" });
            using (var gate = new SingleInstanceGate("main"))
            {
                Assert.True(gate.IsOwner);
                // A second gate with the same name, made while the first is still undisposed, must
                // not become owner.
                using (var same = new SingleInstanceGate("main")) Assert.False(same.IsOwner);
                string[] received = null;
                gate.Listen(values => received = values);
                string exe = typeof(MainForm).Assembly.Location;
                // The launched process finds the gate already owned by this test, and it is
                // expected to pass its arguments on and exit with code 0 within 60 seconds.
                using (var second = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --open \"" + file + "\"") { UseShellExecute = false }))
                {
                    Assert.True(second.WaitForExit(60000));
                    Assert.Equal(0, second.ExitCode);
                }
                // The Listen callback sets received, and this loop polls it for at most 100 × 100
                // ms, which is 10 seconds, before the assert below.
                for (int i = 0; i < 100 && received == null; i++) Thread.Sleep(100);
                Assert.Equal(new[] { "--open", file }, received);
                Ui.Run(() =>
                {
                    using (var form = new MainForm())
                    {
                        form.Show();
                        // The arguments are handed over only once the private work field is null.
                        Ui.Pump(() => Ui.Field<CancellationTokenSource>(form, "work") == null);
                        form.ActivateExisting(received);
                        Assert.Equal("서랍 칸막이 12개", Ui.Field<TextBox>(form, "product").Text);
                        Assert.Equal("https://link.coupang.com/a/abc123", Ui.Field<TextBox>(form, "link").Text);
                    }
                });
            }
        }
    }
}
