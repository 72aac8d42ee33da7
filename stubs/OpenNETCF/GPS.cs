// Replacement for the OpenNETCF serial/GPS library, which no package registry serves here
// and which was written for Windows CE. It holds only the members that Synevia's FormMain
// calls, written from those calls. The port named by ComPort is read as a file (Mono's
// SerialPort cannot open a pseudo-terminal), line by line, as NMEA 0183 sentences.
using System;

namespace OpenNETCF.IO.Serial
{
    public enum BaudRates
    {
        CBR_2400 = 2400,
        CBR_4800 = 4800,
        CBR_9600 = 9600,
        CBR_14400 = 14400,
        CBR_19200 = 19200,
        CBR_38400 = 38400,
        CBR_56000 = 56000,
        CBR_115200 = 115200
    }
}

namespace OpenNETCF.IO.Serial.GPS
{
    public enum States
    {
        Running,
        Stopped
    }

    public enum StatusType
    {
        // нет данных: порт не открыт или приемник еще ничего не прислал
        NotSet,
        // достоверные координаты
        OK,
        // приемник сообщает, что координаты недостоверны
        Void
    }

    public class GpsCommStateEventArgs : EventArgs
    {
        public States State;

        public GpsCommStateEventArgs(States state)
        {
            State = state;
        }
    }

    public class Position
    {
        public double Latitude_Decimal;
        public double Longitude_Decimal;
    }

    public class Movement
    {
    }

    public class GPS
    {
        public delegate void GpsCommStateEventHandler(object sender, GpsCommStateEventArgs e);
        public delegate void PositionEventHandler(object sender, Position pos);

        public event GpsCommStateEventHandler GpsCommState;
        public event PositionEventHandler Position;

        public string ComPort;
        public OpenNETCF.IO.Serial.BaudRates BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_4800;
        public OpenNETCF.IO.Serial.BaudRates MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_4800;
        public OpenNETCF.IO.Serial.BaudRates MaxBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_115200;

        public volatile StatusType GpsState = StatusType.NotSet;
        public Position Pos = new Position();

        // открытый порт; null, когда порт закрыт
        System.IO.Stream port;

        // Opens ComPort and reads it on a background thread, so that a handler of GpsCommState
        // may call Start() again without recursion.
        public void Start()
        {
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(Read));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            System.IO.Stream stream = port;
            port = null;
            GpsState = StatusType.NotSet;
            if (stream != null)
                stream.Close();
        }

        void Read()
        {
            System.IO.Stream stream;
            try
            {
                stream = new System.IO.FileStream(ComPort, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, 1);
            }
            catch (Exception)
            {
                // opening a port that has no device takes time; without the pause a port search spins
                System.Threading.Thread.Sleep(1000);
                OnCommState(States.Stopped);
                return;
            }

            port = stream;
            OnCommState(States.Running);

            try
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                    Parse(line.Trim());
            }
            catch (Exception)
            {
                // the device is gone or Stop() closed the port
            }

            if (port != stream)
                return;

            Stop();
            OnCommState(States.Stopped);
        }

        void OnCommState(States state)
        {
            GpsCommStateEventHandler handler = GpsCommState;
            if (handler != null)
                handler(this, new GpsCommStateEventArgs(state));
        }

        // $GPRMC,hhmmss,A,ddmm.mmmm,N,dddmm.mmmm,E,...*hh
        void Parse(string sentence)
        {
            int star = sentence.LastIndexOf('*');
            if (!sentence.StartsWith("$") || star < 0 || star + 3 != sentence.Length)
                return;

            int sum = 0;
            for (int i = 1; i < star; ++i)
                sum ^= sentence[i];

            int given;
            if (!int.TryParse(sentence.Substring(star + 1), System.Globalization.NumberStyles.HexNumber,
                              System.Globalization.CultureInfo.InvariantCulture, out given) || given != sum)
                return;

            string[] fields = sentence.Substring(1, star - 1).Split(',');
            if (fields[0] != "GPRMC" || fields.Length < 7)
                return;

            if (fields[2] != "A")
            {
                GpsState = StatusType.Void;
                return;
            }

            Position pos = new Position();
            if (!Degrees(fields[3], fields[4] == "S", out pos.Latitude_Decimal) ||
                !Degrees(fields[5], fields[6] == "W", out pos.Longitude_Decimal))
                return;

            Pos = pos;
            GpsState = StatusType.OK;

            PositionEventHandler handler = Position;
            if (handler != null)
                handler(this, pos);
        }

        // (d)ddmm.mmmm -> decimal degrees
        static bool Degrees(string field, bool negative, out double degrees)
        {
            double value;
            degrees = 0;
            if (!double.TryParse(field, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                return false;

            degrees = Math.Floor(value / 100) + (value % 100) / 60;
            if (negative)
                degrees = -degrees;
            return true;
        }
    }
}
