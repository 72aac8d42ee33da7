/*
 * Checks the traffic overlay and the update check against the fake web service. The overlay test
 * feeds a traffic answer, reads the parsed segments from the form's private list and counts
 * coloured pixels in one column of the rendered map. The update test restarts the form with
 * different version answers and checks which files the download leaves in the program directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace Synevia.Tests
{
    public class TrafficTests
    {
        /// <summary>
        /// Counts the pixels of one colour in column x, from top to bottom.
        /// </summary>
        static int Count(Bitmap bmp, int x, Color color)
        {
            int n = 0;
            for (int y = 0; y < bmp.Height; ++y)
                if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb())
                    ++n;
            return n;
        }

        [Fact]
        public void Overlay_ServiceNumbersBecomeColouredLines_ClearedWhenTheServiceFails()
        {
            // type, x y, then x y pairs until 0; the program adds (1560, 998) to each point.
            // The answer is cut off after the last point.
            using (Harness h = new Harness(traffic: "1 1190 852 1390 852 0\r\n3 1190 902 1290 902 1390 902"))
            {
                // Each point is shifted by (1560, 998), so 1190 + 1560 = 2750 and 852 + 998 =
                // 1850. The three-point type-3 line becomes two segments that share (2850, 1900).
                List<TrafLine> lines = h.Get<List<TrafLine>>("arrLines");
                Harness.Until(() => lines.Count == 3);
                // The pause checks that the truncated remainder adds no further segment.
                Thread.Sleep(200);
                Assert.Equal(3, lines.Count);
                Assert.Equal(new TrafLine { color = 1, x1 = 2750, y1 = 1850, x2 = 2950, y2 = 1850 }, lines[0]);
                Assert.Equal(new TrafLine { color = 3, x1 = 2750, y1 = 1900, x2 = 2850, y2 = 1900 }, lines[1]);
                Assert.Equal(new TrafLine { color = 3, x1 = 2850, y1 = 1900, x2 = 2950, y2 = 1900 }, lines[2]);

                using (Bitmap bmp = h.Draw())
                {
                    Assert.Equal(2, Count(bmp, 150, Color.FromArgb(46, 177, 53)));
                    Assert.Equal(4, Count(bmp, 150, Color.FromArgb(255, 0, 0)));
                    Harness.Pixel(Harness.Traf, bmp, 70, 10);
                }

                // A 500 answer on the next traffic tick clears the lines and turns the traffic
                // icon grey.
                Service.Answer("trafficm.php", 500, "");
                h.Call("timerTraf_Tick", null, EventArgs.Empty);
                Harness.Until(() => lines.Count == 0);
                using (Bitmap bmp = h.Draw())
                    Harness.Pixel(Harness.Grey, bmp, 70, 10);
            }
        }

        [Fact]
        public void UpdateCheck_DownloadsTheExeOnlyForANewerVersion_KeepsTheFilesWhenTheDownloadFails()
        {
            string update = Path.Combine(Harness.Dir, "Synevia.tmp"), part = Path.Combine(Harness.Dir, "Syneviatmp.tmp");
            File.Delete(update);

            // Answering version 1 makes the program download the exe into Synevia.tmp, and the
            // partial Syneviatmp.tmp is gone afterwards.
            Service.Answer("Synevia.exe", 200, "new program");
            using (new Harness(version: "1"))
                Harness.Until(() => File.Exists(update));
            Assert.Equal("new program", File.ReadAllText(update));
            Assert.False(File.Exists(part));

            // A failed download must leave both earlier files untouched; the test takes the
            // traffic request as its sign that the startup requests have been made.
            File.WriteAllText(part, "left from before");
            Service.Answer("Synevia.exe", 404, "");
            Service.Forget();
            using (new Harness(version: "1"))
                Harness.Until(() => Service.WasAsked("trafficm.php"));
            Assert.True(Service.WasAsked("Synevia.exe"));
            Assert.Equal("left from before", File.ReadAllText(part));
            Assert.Equal("new program", File.ReadAllText(update));

            // Version 0 leads to no download request at all.
            Service.Forget();
            using (new Harness(version: "0"))
                Harness.Until(() => Service.WasAsked("trafficm.php"));
            Assert.False(Service.WasAsked("Synevia.exe"));
        }
    }
}
