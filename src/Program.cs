using System;
using System.Windows.Forms;
using System.Net;
using System.IO;

namespace Synevia
{
    public struct TrafLine
    {
        public int color;

        public int x1; //Координаты:  x1, y1 - начальная точка, x2, y2 - конечная точка.
        public int y1;
        public int x2;
        public int y2;
    }

    internal static class Program
    {
        [MTAThread]

        // Точка входа приложения
        private static void Main()
        {
            Application.Run(new FormMain());
        }
    }

    // Класс для загрузки файлов из сети с сервера
    internal class FileDownloader
    {
        public static bool DownloadFile(string url, string destination)
        {
            bool isDownloaded = false;
            HttpWebRequest request = null;
            WebResponse response = null;
            Stream stream = null;
            FileStream file = null;

            try
            {
                // Create a request for the specified resource
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = WebRequestMethods.Http.Get;
                // The timeout is in milliseconds, so 100000 is 100 seconds.
                request.Timeout = 100000;

                // Get the stream containing content returned by the server
                response = request.GetResponse();
                stream = response.GetResponseStream();

                // FileMode.Create truncates any existing file at this path.
                file = File.Open(destination, FileMode.Create, FileAccess.Write, FileShare.None);

                // 2048 * 5 gives a 10240-byte buffer.
                int bufferSize = 2048 * 5;
                byte[] buffer = new byte[bufferSize];
                int bytesRead = 0;

                while ((bytesRead = stream.Read(buffer, 0, bufferSize)) > 0)
                {
                    file.Write(buffer, 0, bytesRead);
                }

                isDownloaded = true;
            }
            catch (Exception)
            {
                // Every exception, from a bad URL to a disk error, is turned into a false result
                // instead of being thrown.
                isDownloaded = false;
            }
            finally
            {
                if (null != stream)
                    stream.Close();
                if (null != response)
                    response.Close();
                if (null != file)
                    file.Close();
            }

            // Deletion runs only after the finally block, because the open write handle with
            // FileShare.None would block File.Delete. A failure before File.Open leaves an
            // existing file at this path untouched.
            if (!isDownloaded && null != file && File.Exists(destination))
                File.Delete(destination);

            return isDownloaded;
        }
    }
}
