/*
 * Checks the map screen through Harness: the start screen, then the map with its corner icons,
 * which tiles are loaded around the view and where they are drawn, dragging, the day/night switch,
 * and exiting. Tile presence is read from the form's private tile array, and positions from
 * rendered pixels compared against the flat colour Harness gave each tile. The exit test instead
 * runs the program as its own process and clicks its window with xdotool.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Synevia.Tests
{
    public class MapTests
    {
        [Fact]
        public void Start_ShowsTheStartScreenThenTheBorderlessMapWithItsIcons()
        {
            using (Harness h = new Harness())
            {
                FormStart start = h.Get<FormStart>("formStart");
                Assert.True(start.Visible);
                Assert.Same(h.Form, start.Parent);

                // The start screen closes from its own 200 ms timer once stop is set, so the test
                // waits rather than checking right after the tick.
                h.Tick();
                Harness.Until(() => start.IsDisposed || !start.Visible);

                Assert.Equal(FormBorderStyle.None, h.Form.FormBorderStyle);
                using (Bitmap bmp = h.Draw())
                {
                    int w = bmp.Width, ht = bmp.Height;
                    Harness.Pixel(Harness.Grey, bmp, 10, 10);       // dish without a fix
                    Harness.Pixel(Harness.Grey, bmp, 70, 10);       // traffic without lines
                    Harness.Pixel(Harness.Exit, bmp, w - 10, 10);
                    Harness.Pixel(Harness.Day, bmp, w - 10, ht - 10);
                }
            }
        }

        [Fact]
        public void MapTiles_AroundTheViewAreLoadedAndDrawnAtTheirOffsets()
        {
            using (Harness h = new Harness())
            {
                Bitmap[,] tiles = h.Get<Bitmap[,]>("arrBmps");
                Assert.NotNull(tiles[7, 5]);
                Assert.Null(tiles[0, 0]);   // on disk, but far from the view

                // the view starts at (2700, 1800): tile 7_5 is drawn from (-201, -250), 8_5 from (156, -250), 7_6 from (-201, 60)
                using (Bitmap bmp = h.Draw())
                {
                    // Tile i_j is drawn at i*357 minus the view x and j*310 minus the view y, for
                    // example 7*357 - 2700 = -201 and 5*310 - 1800 = -250. Points just either side
                    // of x = 156 and y = 60 therefore fall into the four tiles that meet there.
                    Harness.Pixel(Harness.Tile("7_5", 200), bmp, 150, 55);
                    Harness.Pixel(Harness.Tile("8_5", 200), bmp, 160, 55);
                    Harness.Pixel(Harness.Tile("7_6", 200), bmp, 150, 65);
                    Harness.Pixel(Color.White, bmp, 160, 65);  // 8_6 is missing
                }
            }
        }

        [Fact]
        public void Drag_MovesTheMapLoadsNewTilesReleasesFarOnesAndStopsAutoCentring()
        {
            using (Harness h = new Harness())
            {
                Bitmap[,] tiles = h.Get<Bitmap[,]>("arrBmps");
                Assert.Null(tiles[12, 5]);

                // The view moves opposite to the mouse step: a 50 px left and 30 px up drag gives
                // (2700 + 50, 1800 + 30).
                h.Press(300, 150);
                h.Drag(250, 120);
                Assert.Equal(new Point(2750, 1830), h.Get<Point>("curmappos"));
                // The mouse goes 1400 px further left, so x becomes 4150; tile 12 is now near the
                // view and tile 7 is far.
                h.Drag(-1150, 120);
                Assert.Equal(new Point(4150, 1830), h.Get<Point>("curmappos"));
                Assert.False(h.Get<bool>("auto_gps"));

                Harness.Until(() => tiles[12, 5] != null && tiles[7, 5] == null);
                using (Bitmap bmp = h.Draw())
                    Harness.Pixel(Harness.Tile("12_5", 200), bmp, 200, 20);   // 12_5 now starts at (134, -280)

                // past the right and bottom edges, then back: the loader keeps to the 15 x 15 grid
                h.Drag(-2400, -1880);
                Harness.Until(() => tiles[12, 5] == null);
                // The earlier drag took the view to (5400, 3830), and this step of +700, +2000
                // brings it back to (4700, 1830).
                h.Drag(-1700, 120);
                Assert.Equal(new Point(4700, 1830), h.Get<Point>("curmappos"));
                Harness.Until(() => tiles[12, 5] != null);

                // past the left and top edges, then a little back: no index below 0 is looked up
                h.Drag(3800, 2050);
                Assert.Equal(new Point(-800, -100), h.Get<Point>("curmappos"));
                // Drawing at a negative origin must complete before the loader is awaited.
                h.Draw().Dispose();
                Harness.Until(() => tiles[0, 0] != null);
                h.Drag(3400, 2050);
                using (Bitmap bmp = h.Draw())
                    Harness.Pixel(Harness.Tile("0_0", 200), bmp, 420, 120);   // 0_0 starts at (400, 100)
                // A mouse step of -3100, -1900 returns the view to the start at (2700, 1800), so
                // 7_5 is loaded again.
                h.Drag(300, 150);
                Harness.Until(() => tiles[7, 5] != null);
            }
        }

        [Fact]
        public void DayNight_BottomRightButtonSwitchesTilesAndBackground()
        {
            using (Harness h = new Harness())
            {
                Bitmap[,] tiles = h.Get<Bitmap[,]>("arrBmps");
                int x = h.Form.ClientSize.Width - 10, y = h.Form.ClientSize.Height - 10;

                // The bottom-right button switches to the nmaps tiles and a black background; the
                // test waits until 7_5 is present again.
                h.Press(x, y);
                Harness.Until(() => tiles[7, 5] != null);
                using (Bitmap bmp = h.Draw())
                {
                    Harness.Pixel(Harness.Tile("7_5", 50), bmp, 150, 55);
                    // 8_6 is still missing, so the background shows through, now black.
                    Harness.Pixel(Color.Black, bmp, 160, 65);
                }

                // A second press switches back to day tiles and a white background.
                h.Press(x, y);
                Harness.Until(() => tiles[7, 5] != null);
                using (Bitmap bmp = h.Draw())
                {
                    Harness.Pixel(Harness.Tile("7_5", 200), bmp, 150, 55);
                    Harness.Pixel(Color.White, bmp, 160, 65);
                }
            }
        }

        [Fact]
        public void Exit_TopRightButtonEndsTheProcessWithCodeZero()
        {
            // Exiting must end the process, so the program runs as its own process from the
            // program directory, with no GPS port.
            Harness.Settings(Harness.NoPort);
            ProcessStartInfo info = new ProcessStartInfo("mono", "Synevia.exe") { WorkingDirectory = Harness.Dir, UseShellExecute = false };
            using (Process program = Process.Start(info))
            try
            {
                string window = "";
                // xdotool prints matching window ids one per line; the anchored pattern matches
                // only the exact title.
                Harness.Until(() => (window = Harness.Run("xdotool", "search --name ^Synevia$")) != "");

                // the buttons are placed by the first paint after loading: click until it closes
                Harness.Until(() =>
                {
                    // Clicks at (470, 8) in window coordinates every 500 ms until the process
                    // exits, because the button exists only after the first paint.
                    Harness.Run("xdotool", "mousemove --window " + window.Split('\n')[0] + " 470 8 click 1");
                    return program.WaitForExit(500);
                });
                Assert.Equal(0, program.ExitCode);
            }
            finally
            {
                // Kills the program if an assertion or timeout left it running, so it cannot
                // outlive the test.
                if (!program.HasExited)
                    program.Kill();
            }
        }
    }
}
