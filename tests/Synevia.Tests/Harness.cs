/*
 * Test scaffolding shared by the test classes. Harness writes tile files and a settings file
 * beside the program, creates the real FormMain with its paint and traffic timers off, and reaches
 * its private fields and handlers by reflection. Service stands in for the web by being installed
 * as the default HTTP proxy and answering by the last path segment. Receiver creates a named pipe
 * that the GPS library opens as its port and writes checksummed $GPRMC sentences into it. Tests
 * run one at a time because they share these files, the proxy and its static answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Synevia.Tests
{
    // The real FormMain, shown on the display, its private handlers and fields reached by reflection.
    // Its timers are stopped: a test ticks them itself.
    sealed class Harness : IDisposable
    {
        /// <summary>
        /// Directory of the program assembly, where tiles and synevia.inf are written for the
        /// program to find.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(typeof(FormMain).Assembly.Location);
        /// <summary>
        /// Expected icon colours: grey for a dish or traffic icon with nothing to show, then the
        /// dish with a fix, and the exit, day/night, goal and traffic buttons.
        /// </summary>
        public static readonly Color Grey = Color.FromArgb(128, 128, 128), Dish = Color.FromArgb(0, 102, 204),
            Exit = Color.FromArgb(204, 0, 0), Day = Color.FromArgb(230, 180, 0), Goal = Color.FromArgb(0, 153, 0),
            Traf = Color.FromArgb(255, 140, 0);

        public readonly FormMain Form;

        static Harness()
        {
            // tiles made here: maps/0_0 lies far from the start view at 7_5; 8_6 is missing
            Tiles("maps", 200, new[] { "0_0", "7_5", "8_5", "7_6", "12_5" });
            // Night tiles use blue 50 instead of 200, so a single pixel tells which set was drawn.
            Tiles("nmaps", 50, new[] { "7_5", "8_5", "7_6" });
        }

        /// <summary>
        /// Settings and proxy answers are written before the form is constructed, so the form sees
        /// them from its start.
        /// </summary>
        public Harness(string port = NoPort, string version = "0", string traffic = "")
        {
            Settings(port);
            Service.Answer("curver.php", 200, version);
            Service.Answer("trafficm.php", 200, traffic);
            Form = new FormMain();
            // Both timers are disabled right after construction, so only explicit Tick or
            // timerTraf_Tick calls advance painting and traffic refresh.
            Get<System.Windows.Forms.Timer>("timerPaint").Enabled = false;
            Get<System.Windows.Forms.Timer>("timerTraf").Enabled = false;
            Form.Show();
            // Waits for the form's map-loading flag while pumping messages.
            Until(() => Get<bool>("bBmpLoaded"));
            Draw().Dispose(); // the first paint places the buttons
        }

        public const string NoPort = "/nonexistent/gps";

        // synevia.inf beside the program: the GPS port and the baud rate
        public static void Settings(string port) => File.WriteAllText(Path.Combine(Dir, "synevia.inf"), port + "\n4800\n");

        /// <summary>
        /// The tile colour encodes its indices: red is the first index times 20 and green the
        /// second, so 7_5 gives (140, 100, blue).
        /// </summary>
        public static Color Tile(string name, int blue)
        {
            string[] ij = name.Split('_');
            return Color.FromArgb(int.Parse(ij[0]) * 20, int.Parse(ij[1]) * 20, blue);
        }

        /// <summary>
        /// Recreates the directory from scratch so tiles left from an earlier run cannot appear;
        /// each tile is a flat-coloured 357 x 310 PNG.
        /// </summary>
        static void Tiles(string dir, int blue, string[] names)
        {
            dir = Path.Combine(Dir, dir);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            foreach (string name in names)
                using (Bitmap bmp = new Bitmap(357, 310))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.Clear(Tile(name, blue));
                    bmp.Save(Path.Combine(dir, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
        }

        /// <summary>
        /// Looks up private instance members only; a misspelt name yields null here, and Get then
        /// throws NullReferenceException.
        /// </summary>
        static FieldInfo Field(string name) => typeof(FormMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        public T Get<T>(string name) => (T)Field(name).GetValue(Form);
        public object Call(string name, params object[] args) =>
            typeof(FormMain).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);

        /// <summary>
        /// Handlers are invoked directly and synchronously with a null sender. Press passes one
        /// click and Drag zero, both with the left button.
        /// </summary>
        public void Tick() => Call("timerPaint_Tick", null, EventArgs.Empty);
        public void Press(int x, int y) => Call("FormMain_MouseDown", null, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        public void Drag(int x, int y) => Call("FormMain_MouseMove", null, new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));

        // what FormMain_Paint would put on the screen
        public Bitmap Draw()
        {
            Bitmap bmp = new Bitmap(Form.ClientSize.Width, Form.ClientSize.Height);
            using (Graphics g = Graphics.FromImage(bmp))
                Call("mdraw", g);
            return bmp;
        }

        /// <summary>
        /// Compares ARGB integers because Color equality also compares names, so a named colour
        /// would not equal the same pixel value.
        /// </summary>
        public static void Pixel(Color want, Bitmap bmp, int x, int y) => Assert.Equal(want.ToArgb(), bmp.GetPixel(x, y).ToArgb());

        /// <summary>
        /// Polls every 20 ms for up to 15 s, pumping Windows Forms messages so work posted to the
        /// UI thread runs; throws TimeoutException once the deadline passes.
        /// </summary>
        public static void Until(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Reads the whole output before WaitForExit so a full pipe cannot block the child, and
        /// returns it trimmed.
        /// </summary>
        public static string Run(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// DoEvents lets the close messages be processed before the next test builds its own form.
        /// </summary>
        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }

    // The traffic web service as the program's HTTP proxy: answers by the URL's last part.
    static class Service
    {
        /// <summary>
        /// Both collections are guarded by the answers lock, because the listener thread uses them
        /// concurrently with test code.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<int, string>> answers = new Dictionary<string, KeyValuePair<int, string>>();
        static readonly List<string> asked = new List<string>();

        static Service()
        {
            // Picks a random port from 20000 to 39999. Setting DefaultWebProxy routes the
            // program's WebRequest calls here, whatever host they name.
            int port = new Random().Next(20000, 40000);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // Only the last path segment is the key, so host and directories are ignored;
                    // unknown names get 404 with an empty body.
                    string name = Path.GetFileName(context.Request.Url.AbsolutePath);
                    KeyValuePair<int, string> answer;
                    lock (answers)
                    {
                        asked.Add(name);
                        if (!answers.TryGetValue(name, out answer))
                            answer = new KeyValuePair<int, string>(404, "");
                    }
                    byte[] body = Encoding.ASCII.GetBytes(answer.Value);
                    context.Response.StatusCode = answer.Key;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static void Answer(string name, int status, string body)
        {
            lock (answers)
                answers[name] = new KeyValuePair<int, string>(status, body);
        }

        public static bool WasAsked(string name)
        {
            lock (answers)
                return asked.Contains(name);
        }

        /// <summary>
        /// Clears the request log so WasAsked sees only later requests.
        /// </summary>
        public static void Forget()
        {
            lock (answers)
                asked.Clear();
        }
    }

    // The GPS receiver: a FIFO that the replacement library reads as its port, fed with $GPRMC sentences.
    sealed class Receiver : IDisposable
    {
        /// <summary>
        /// A fresh GUID-based path under the temp directory for each receiver, so a pipe left from
        /// an earlier run cannot collide.
        /// </summary>
        public readonly string Port = Path.Combine(Path.GetTempPath(), "synevia-test-" + Guid.NewGuid().ToString("N"));
        StreamWriter writer;

        public Receiver()
        {
            // mkfifo makes a named pipe; nothing opens it for writing until the first Send.
            Harness.Run("mkfifo", Port);
        }

        // the sentence of a valid fix at map pixel (x, y)
        public static string Rmc(int x, int y)
        {
            // Converts a map pixel to degrees by a linear mapping in which latitude falls as y
            // grows and longitude rises with x. The result is written as NMEA ddmm.mmmm and
            // dddmm.mmmm: whole degrees followed by minutes.
            double lat = 54.702614 - y / 26613.638955411025, lon = 39.537675 + x / 15855.829403020361;
            string body = string.Format(CultureInfo.InvariantCulture, "GPRMC,120000,A,{0:00}{1:00.0000},N,{2:000}{3:00.0000},E,0.0,0.0,141226,,",
                                        Math.Floor(lat), (lat % 1) * 60, Math.Floor(lon), (lon % 1) * 60);
            // The NMEA checksum is the XOR of every character between $ and *, written as two
            // upper-case hex digits, which is what the library's Parse checks.
            int sum = 0;
            foreach (char c in body)
                sum ^= c;
            return "$" + body + "*" + sum.ToString("X2");
        }

        // sends a valid fix and waits until the program's GPS has read it and reports OK
        public void Fix(Harness h, int x, int y)
        {
            OpenNETCF.IO.Serial.GPS.GPS gps = h.Get<OpenNETCF.IO.Serial.GPS.GPS>("gps");
            // Waits for Pos to be replaced, not only for OK, since GpsState is already OK after an
            // earlier fix.
            OpenNETCF.IO.Serial.GPS.Position before = gps.Pos;
            Send(Rmc(x, y));
            Harness.Until(() => gps.Pos != before && gps.GpsState == OpenNETCF.IO.Serial.GPS.StatusType.OK);
        }

        public void Send(string sentence)
        {
            // The writer opens lazily because opening a FIFO for writing blocks until a reader has
            // it open. AutoFlush sends each sentence at once, and the CRLF line ending matches
            // NMEA.
            if (writer == null)
                writer = new StreamWriter(new FileStream(Port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine(sentence);
        }

        public void Dispose()
        {
            if (writer != null)
                writer.Dispose();
            // Removes the pipe file from the temp directory.
            File.Delete(Port);
        }
    }
}
