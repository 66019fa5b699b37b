/*
 * Checks the tray program's switch parsing, the start-at-login menu item, the state-coloured icon
 * and the tooltip text. The tests change process-wide state, such as the parsed switches and the
 * login value, so parallel runs are turned off for the whole assembly.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleNix.Tests {
    public class TrayTests {
        [Fact]
        public void SwitchesAreReadFromTheCommandLine() {
            // Each ReadSwitches call replaces the earlier result: the later call with only
            // --START-SERVER clears SilentMode, and the upper-case spelling is still recognised.
            Program.ReadSwitches(new[] { "--silent", "--wait-pid", "42" });
            Assert.True(Program.SilentMode);
            Assert.False(Program.StartServerRequested);
            Assert.Equal(42, Program.WaitPid(new[] { "--silent", "--wait-pid", "42" }));
            // A --wait-pid with no value after it gives 0.
            Assert.Equal(0, Program.WaitPid(new[] { "--wait-pid" }));
            Program.ReadSwitches(new[] { "--START-SERVER" });
            Assert.False(Program.SilentMode);
            Assert.True(Program.StartServerRequested);
        }

        [Fact]
        public void StartAtLoginItemSetsAndClearsTheRunValueAndExitRemovesTheIcon() {
            // Turning autostart off first gives a known starting point, whatever an earlier run
            // left set.
            Program.ReadSwitches(new[] { "--silent" });
            AutostartHelper.SetEnabled(false);
            TrayContext tray = new TrayContext(new TrayConfig(), new List<string>());
            Assert.True(tray.TrayIcon.Visible);
            Assert.False(tray.AutostartItem.Checked);
            tray.AutostartItem.PerformClick();
            Assert.True(AutostartHelper.IsEnabled());
            Assert.True(tray.AutostartItem.Checked);
            // A new tray reads the value back.
            TrayContext second = new TrayContext(new TrayConfig(), new List<string>());
            Assert.True(second.AutostartItem.Checked);
            // The second tray is exited so its icon does not remain; the first tray then turns the
            // value off again.
            second.ExitItem.PerformClick();
            tray.AutostartItem.PerformClick();
            Assert.False(AutostartHelper.IsEnabled());
            Assert.False(tray.AutostartItem.Checked);
            tray.ExitItem.PerformClick();
            Assert.False(tray.TrayIcon.Visible);
        }

        [Theory]
        [InlineData(2 /* Running */, 34, 197, 94)]
        [InlineData(1 /* Starting */, 234, 179, 8)]
        [InlineData(3 /* Stopping */, 234, 179, 8)]
        [InlineData(4 /* Error */, 220, 38, 38)]
        [InlineData(0 /* Stopped */, 115, 115, 115)]
        public void IconDotFollowsTheState(int state, int r, int g, int b) {
            // The int case value is cast to ServerState, the pixel at (25, 25) is taken as the
            // dot, and alpha is dropped so that only red, green and blue are compared; Starting
            // and Stopping expect the same colour.
            using (Icon icon = IconFactory.Create((ServerState)state))
            using (Bitmap bitmap = icon.ToBitmap()) {
                Color dot = bitmap.GetPixel(25, 25);
                Assert.Equal(Color.FromArgb(r, g, b).ToArgb(), Color.FromArgb(dot.R, dot.G, dot.B).ToArgb());
            }
        }

        [Fact]
        public void TooltipShowsTheErrorAndFitsTheTrayLimit() {
            Assert.Equal("TorleNix - 运行中", TrayContext.Tooltip(ServerState.Running, null));
            // A 100-character error is cut so that the whole tooltip is exactly 63 characters
            // long.
            string tip = TrayContext.Tooltip(ServerState.Error, new string('x', 100));
            Assert.StartsWith("TorleNix - 错误：xxx", tip);
            Assert.Equal(63, tip.Length);
        }
    }
}
