/*
 * Drives the real main window through Harness and a fake receiver pipe. Each test writes $GPRMC
 * sentences, waits until the GPS object has parsed them, ticks the paint timer by hand, and then
 * checks the window's private position, speed and direction fields and pixels of the rendered map.
 * Fixes are given as map pixels, which Receiver.Rmc turns into latitude and longitude, so expected
 * positions can be compared in pixels.
 */
using System.Drawing;
using Xunit;

namespace Synevia.Tests
{
    public class GpsTests
    {
        /// <summary>
        /// Circle is the colour of the still position mark; Wing is the colour the direction arrow
        /// leaves on a pixel the circle would otherwise show.
        /// </summary>
        static readonly Color Circle = Color.LightGray, Wing = Color.DarkGray;

        [Fact]
        public void Position_FixColoursTheDishAndCentresTheMarkOnTheWindow()
        {
            using (Receiver rx = new Receiver())
            using (Harness h = new Harness(rx.Port))
            {
                // Before any fix, the dish icon at (10, 10) is grey.
                using (Bitmap bmp = h.Draw())
                    Harness.Pixel(Harness.Grey, bmp, 10, 10);

                rx.Fix(h, 3000, 2000);
                h.Tick();

                // With auto-centring, the view origin is the fix minus half the client size, so
                // the mark lands in the window's centre.
                Size half = new Size(h.Form.ClientSize.Width / 2, h.Form.ClientSize.Height / 2);
                Assert.Equal(new Point(3000, 2000), h.Get<Point>("cursatpos"));
                Assert.Equal(new Point(3000, 2000) - half, h.Get<Point>("curmappos"));
                using (Bitmap bmp = h.Draw())
                {
                    Harness.Pixel(Harness.Dish, bmp, 10, 10);
                    Harness.Pixel(Circle, bmp, half.Width, half.Height);
                }

                // a sentence with a wrong checksum is passed over; a void fix takes the mark and the colour away
                OpenNETCF.IO.Serial.GPS.GPS gps = h.Get<OpenNETCF.IO.Serial.GPS.GPS>("gps");
                OpenNETCF.IO.Serial.GPS.Position fix = gps.Pos;
                string moved = Receiver.Rmc(3100, 2000);
                // Flips the last checksum digit so the sentence fails the XOR check and must leave
                // Pos untouched.
                rx.Send(moved.Substring(0, moved.Length - 1) + (moved.EndsWith("0") ? "1" : "0"));
                // A V (void) sentence sets GpsState to Void without replacing Pos. The port is
                // read line by line, so once this sentence is seen, the corrupt one before it has
                // already been handled.
                rx.Send("$GPRMC,120026,V,,,,,,,141226,,*34");
                Harness.Until(() => gps.GpsState != OpenNETCF.IO.Serial.GPS.StatusType.OK);
                Assert.Same(fix, gps.Pos);
                h.Tick();
                using (Bitmap bmp = h.Draw())
                {
                    Harness.Pixel(Harness.Grey, bmp, 10, 10);
                    // Without a valid fix, no mark is drawn and the centre pixel is white again.
                    Harness.Pixel(Color.White, bmp, half.Width, half.Height);
                }
            }
        }

        [Fact]
        public void SpeedAndDirection_TwoFixesGiveKmhAndCourse_ArrowWhileMovingCircleWhenStill()
        {
            using (Receiver rx = new Receiver())
            using (Harness h = new Harness(rx.Port))
            {
                int cx = h.Form.ClientSize.Width / 2, cy = h.Form.ClientSize.Height / 2;
                rx.Fix(h, 3000, 2000);
                h.Tick();
                // A single fix gives speed 0.
                Assert.Equal(0, h.Get<int>("curspeed"));

                // 8 px east is 32.6 m in one tick of 1.534 s: 76 km/h
                rx.Fix(h, 3008, 2000);
                h.Tick();
                Assert.InRange(h.Get<int>("curspeed"), 75, 78);
                // Moving east, towards growing x, is direction 0.
                Assert.Equal(0, h.Get<int>("curdirection"));
                using (Bitmap bmp = h.Draw())
                {
                    // While moving, the arrow covers (cx+4, cy-2) in the wing colour, and (cx+4,
                    // cy+2) still shows the circle.
                    Harness.Pixel(Wing, bmp, cx + 4, cy - 2);
                    Harness.Pixel(Circle, bmp, cx + 4, cy + 2);
                }

                // screen y grows southwards: south-west is 135, north-east 315
                rx.Fix(h, 3000, 2008);
                h.Tick();
                Assert.InRange(h.Get<int>("curdirection"), 134, 136);
                rx.Fix(h, 3008, 2000);
                h.Tick();
                Assert.InRange(h.Get<int>("curdirection"), 314, 316);

                // Repeating the same fix means no movement: speed drops to 0 and the circle
                // replaces the arrow, so the former wing pixel turns circle-coloured.
                rx.Fix(h, 3008, 2000);
                h.Tick();
                Assert.Equal(0, h.Get<int>("curspeed"));
                using (Bitmap bmp = h.Draw())
                {
                    Harness.Pixel(Circle, bmp, cx, cy);
                    Harness.Pixel(Circle, bmp, cx + 4, cy - 2);
                }
            }
        }

        [Fact]
        public void Recentre_GoalButtonAfterADragReturnsTheMapToThePosition()
        {
            using (Receiver rx = new Receiver())
            using (Harness h = new Harness(rx.Port))
            {
                int ht = h.Form.ClientSize.Height;
                rx.Fix(h, 3000, 2000);
                h.Tick();
                Point centred = h.Get<Point>("curmappos");

                // A 50 px drag to the left moves the view off the fix and turns off auto-centring,
                // after which the goal button at the bottom left shows in green.
                h.Press(300, 150);
                h.Drag(250, 150);
                Assert.NotEqual(centred, h.Get<Point>("curmappos"));
                using (Bitmap bmp = h.Draw())
                    Harness.Pixel(Harness.Goal, bmp, 10, ht - 10);

                // Pressing the goal button turns auto-centring back on and snaps the view back at
                // once, without a paint tick.
                h.Press(10, ht - 10);
                Assert.True(h.Get<bool>("auto_gps"));
                Assert.Equal(centred, h.Get<Point>("curmappos"));
            }
        }

        [Fact]
        public void PortSearch_AnUnopenablePortMovesOnToTheNextAndTheProgramKeepsRunning()
        {
            // The port cannot be opened, so the program keeps trying other port names. Seeing
            // COM19: and then COM1: shows the search goes on after failures; each failed open
            // pauses 1 s inside the GPS library.
            using (Harness h = new Harness(Harness.NoPort))
            {
                OpenNETCF.IO.Serial.GPS.GPS gps = h.Get<OpenNETCF.IO.Serial.GPS.GPS>("gps");
                Harness.Until(() => gps.ComPort == "COM19:");
                Harness.Until(() => gps.ComPort == "COM1:");

                // The window stays shown and the dish stays grey throughout the search.
                Assert.True(h.Form.Visible);
                using (Bitmap bmp = h.Draw())
                    Harness.Pixel(Harness.Grey, bmp, 10, 10);
            }
        }
    }
}
