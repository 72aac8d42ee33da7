/*
 * Shows a draggable tiled raster map on a borderless maximized form, with a GPS position marker
 * and coloured traffic polylines drawn over it. One background thread loads PNG tiles into a fixed
 * MAX_MAPS by MAX_MAPS grid around the visible window. A second thread fetches and parses traffic
 * segments. Both share data with the UI thread through locks on arrBmps and arrLines, and each
 * sleeps on an AutoResetEvent until it is woken. The paint timer recentres the map on the GPS fix,
 * derives speed and heading from successive fixes, and invalidates the form. Painting builds
 * tiles, lines, arrow and buttons in a back buffer and then copies it to the screen. Nothing is
 * painted until the loader's first pass sets bBmpLoaded.
 */
using System;
using OpenNETCF.IO.Serial.GPS;

namespace Synevia
{

public class FormMain : System.Windows.Forms.Form
{
    /// <summary>
    /// Pixel width and height of one map tile; map pixel coordinates divided by these give tile
    /// indices.
    /// </summary>
    const int W = 357;
    const int H = 310;

    /// <summary>
    /// The tile grid is MAX_MAPS by MAX_MAPS. RESERVE_MAPS is the margin of tiles kept loaded
    /// around the visible window in each direction.
    /// </summary>
    const int MAX_MAPS = 15;
    const int RESERVE_MAPS = 3;

    /// <summary>
    /// Compared with the integer returned by the server at the start of OperateTraf. Any larger
    /// value triggers the download.
    /// </summary>
    const int cur_ver = 0;
    /// <summary>
    /// Set by OperateBmps after its first pass, when tiles and overlay resources exist. Paint and
    /// the paint timer do nothing until then, because mdraw dereferences the resource bitmaps.
    /// </summary>
    bool bBmpLoaded = false;
    
    // координаты опорной точки карты
    const double SLon = 39.537675;
    /// <summary>
    /// A position maps to map pixels as (lon - SLon) * DLon and (SLat - lat) * DLat. Latitude is
    /// subtracted the other way so that screen y grows southward.
    /// </summary>
    const double SLat = 54.702614;

    // Линейные коэффициенты пересчета координат: 1' в метрах
    const double DLon = 15855.829403020361;
    /// <summary>
    /// Used both for the marker position and for curlong/curlat. The speed code divides by these
    /// again to get back degree differences.
    /// </summary>
    const double DLat = 26613.638955411025;

    // Показатели для определения скорости
    // 1 градус в метрах
    const double G2MX = 64561.396400;
    /// <summary>
    /// Degree differences times these give metres east and north for the speed estimate.
    /// </summary>
    const double G2MY = 111318.835100;

    // Длина стрелки
    const int arrow_2len = 15;

    // Угол между стрелкой и крылом (накрест лежащий)
    const double arrow_2ang = 20.0 / 180.0 * Math.PI;

    #region общие переменные

    /// <summary>
    /// Number of tiles needed to cover the form width and height. The value is rounded up by one,
    /// so a 478 pixel width gives 478 / 357 + 1 = 2.
    /// </summary>
    int counti = 0;
    int countj = 0;
    
    /// <summary>
    /// Tile folder under the executable directory. It is switched between "maps" and "nmaps" by the
    /// day/night button, and read by the loader thread on each pass.
    /// </summary>
    string strMapsDir = "maps";

    // объект для прорисовки во внеэкранной памяти
    System.Drawing.Bitmap bmpBack;
    /// <summary>
    /// Back buffer and its Graphics. Both are created lazily on the first mdraw, once the client
    /// size is final.
    /// </summary>
    System.Drawing.Graphics graphicsBack;

    // нажатие мышью - необходимо для перетаскивания карты
    bool drag = false;

    // автоматическое позиционирование по GPS
    bool auto_gps = true;

    // тип карты: дневная/ночная
    bool day_map = true;

    // координаты пальца
    System.Drawing.Point curmousepos;
        
    // текущие координаты левой верхней точки карты
    System.Drawing.Point curmappos;

    // индексы ячеек для нефиксированного отображения, т.е. актуальные индексы
    System.Drawing.Point curindex;
        
    // итератор перемещения
    System.Drawing.Point curindexmove;

    // массив указателей с картами
    System.Drawing.Bitmap[,] arrBmps;

    /// <summary>
    /// Splash form shown during load. The paint timer sets its stop field once tiles are loaded.
    /// </summary>
    FormStart formStart;

    #endregion

// позиция спутника
    System.Drawing.Point cursatpos;

    /// <summary>
    /// Satellite position in map pixels. Gps_Position moves the previous value into predsatpos
    /// before overwriting cursatpos.
    /// </summary>
    System.Drawing.Point predsatpos;
    
    #region прямоугольники над картой
        // область кнопки выхода
        System.Drawing.Rectangle rectExit;

        // область кнопки поиска
        System.Drawing.Rectangle rectGoal;

        // область кнопки дневной/ночной карты
        System.Drawing.Rectangle rectDay;

    #endregion

    #region потоки работы

        /// <summary>
        /// Worker threads: tile loading and traffic download. Both loop forever and are background
        /// threads, so they do not keep the process alive after the form closes.
        /// </summary>
        System.Threading.Thread threadOperateBmps;
        System.Threading.Thread threadTraf;

        // Таймер для прорисовки окна
        System.Windows.Forms.Timer timerPaint;
        System.Windows.Forms.Timer timerTraf;
    
        /// <summary>
        /// Wake-up signals. MoveMap and the day/night toggle set waitOperateBmps; timerTraf sets
        /// waitTraf every 20000 ms.
        /// </summary>
        System.Threading.AutoResetEvent waitOperateBmps;
        System.Threading.AutoResetEvent waitTraf;

    #endregion

    #region Обработка пробок

        // список линий пробок
        System.Collections.Generic.List<TrafLine> arrLines;

        
    #endregion

    #region GPS

        // Координаты спутника
        OpenNETCF.IO.Serial.GPS.GPS gps = null;
        /// <summary>
        /// Used by Gps_Connect to cycle port numbers after the GPS stops. Starting at 18, the first
        /// retry opens "COM19:".
        /// </summary>
        int com = 18;
        
        // скорость - км/ч
        int curspeed = 0;
        
        // угол
        int curdirection = 0;

        // текущая долгота
        double curlong = 0;

        // текущая широта
        double curlat = 0;

        // предыдущая долгота
        double predlong = 0;

        // предыдущая широта
        double predlat = 0;

    #endregion

    #region Графические ресурсы

        // тарелка
        System.Drawing.Bitmap bmpDish = null;
        System.Drawing.Bitmap bmpDishGray = null;

        // выход
        System.Drawing.Bitmap bmpExit = null;

        // пробки
        System.Drawing.Bitmap bmpTraf = null;
        System.Drawing.Bitmap bmpTrafGray = null;

        // прицел
        System.Drawing.Bitmap bmpGoal = null;

        // дневная карта
        System.Drawing.Bitmap bmpDay = null;

        // ночная карта
        System.Drawing.Bitmap bmpNight = null;

    #endregion
    
    #region Смещение по широте и долготе

    /// <summary>
    /// Offsets added to every x and y parsed from the traffic response before they are stored as
    /// map pixel coordinates.
    /// </summary>
    int iLon = 1560;
    int iLat = 998;

    #endregion

    System.ComponentModel.IContainer components = null;

    public FormMain()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Strict bounds, so a point exactly on the left or top edge (coordinate 0) counts as outside.
    /// </summary>
    bool inQuadrat(int x, int y, int w, int h)
    {
        return x > 0 && y > 0 && x < w && y < h;
    }

    /// <summary>
    /// Draws one frame into the back buffer in this order: background, tiles, traffic lines, GPS
    /// marker, overlay buttons. Only the finished buffer is copied to g, so the screen never shows
    /// a partial frame. It runs on the UI thread; the loader and traffic threads may modify arrBmps
    /// and arrLines at the same time, so those are read under lock.
    /// </summary>
    void mdraw(System.Drawing.Graphics g)
    {
        // Button hit rectangles are created here as well, once, because MouseDown tests them.
        // Until the first paint they are empty.
        if (bmpBack == null)
        {
            bmpBack = new System.Drawing.Bitmap(this.ClientSize.Width, this.ClientSize.Height);
            graphicsBack = System.Drawing.Graphics.FromImage(bmpBack);

            // прямоугольники; определяем их здесь, т.к. тут окончательно
            // утверждается размер окна
            this.rectExit = new System.Drawing.Rectangle(this.ClientSize.Width - bmpExit.Width, 0, bmpExit.Width, bmpExit.Height);
            this.rectGoal = new System.Drawing.Rectangle(0, this.ClientSize.Height - bmpGoal.Height, bmpGoal.Width, bmpGoal.Height);
            this.rectDay = new System.Drawing.Rectangle(this.ClientSize.Width - bmpDay.Width, this.ClientSize.Height - bmpDay.Height, bmpDay.Width, bmpDay.Height);
        }

        // прорисовка очищает все в бек-объекте, который рисуется на переднем экране
        if (day_map)
            graphicsBack.Clear(System.Drawing.Color.White);
        else
            graphicsBack.Clear(System.Drawing.Color.Black);

        // Рисование карты с учетом ресурсов

        // максимально возможные по ресурсам координаты карты
        int maxi = curindex.X + counti;
        // Last tile indices that can be visible. The draw loop also clamps the start to 0, so
        // negative indices (map dragged past the top-left) are never read from the array.
        int maxj = curindex.Y + countj;

                
        // проверка правильности инцидексов
        if (maxi >= MAX_MAPS) maxi = MAX_MAPS - 1;
        // Example: curmappos (2700, 1800) gives curindex (7, 5) and in-tile offsets 2700 % 357 =
        // 201 and 1800 % 310 = 250. Tile 8 is then drawn at x = (8 - 7) * 357 - 201 = 156.
        if (maxj >= MAX_MAPS) maxj = MAX_MAPS - 1;

        // рисование загруженных фрагментов карты
        lock (arrBmps)
        for (int i = Math.Max(curindex.X, 0); i <= maxi; ++i)
            for (int j = Math.Max(curindex.Y, 0); j <= maxj; ++j)
                if (arrBmps[i, j] != null)
                    graphicsBack.DrawImage(arrBmps[i, j],
                                        (i - curindex.X) * W - curmappos.X % W,
                                        (j - curindex.Y) * H - curmappos.Y % H);

        // рисование пробок
        lock (arrLines)
        {

            // Line coordinates are absolute map pixels, so curmappos is subtracted to get screen
            // positions. One pen is reused, and its width and colour are changed per colour code.
            if (arrLines.Count > 0)
            {
                int i = 0;
                System.Drawing.Color color1 = System.Drawing.Color.FromArgb(46, 177, 53); // green
                System.Drawing.Color color2 = System.Drawing.Color.FromArgb(255, 160, 1); // orange
                System.Drawing.Color color3 = System.Drawing.Color.FromArgb(255, 0, 0);   // red
                System.Drawing.Pen penT = new System.Drawing.Pen(System.Drawing.Color.Green);

                TrafLine tl;
                do
                {
                    // A `continue` in this do-while jumps to the `++i` condition, so skipped lines
                    // still advance the index.
                    tl = arrLines[i];

                    // определение попадания двух точек внутрь карты. Если попало хоть одна, то нужно рисовать.
                    if (!inQuadrat(tl.x1 - curmappos.X, tl.y1 - curmappos.Y, this.ClientSize.Width, this.ClientSize.Height) &&
                         !inQuadrat(tl.x2 - curmappos.X, tl.y2 - curmappos.Y, this.ClientSize.Width, this.ClientSize.Height))
                    {}
                    else
                    {
                        // если это заголовок, то для черчения не имеет смысл проверять координаты
                        if (tl.y1 < 0 || tl.y2 < 0)
                            continue;

                        // Colour codes: 1 is green at 2 px, 2 is orange at 4 px, 3 is red at 4 px.
                        // Code 0 is never drawn.
                        switch (tl.color)
                        {
                            case 1:
                                penT.Width = 2;
                                penT.Color = color1;
                                break;
                            case 2:
                                penT.Width = 4;
                                penT.Color = color2;
                                break;
                            case 3:
                                penT.Width = 4;
                                penT.Color = color3;
                                break;
                        }

                        if (tl.color != 0)
                        graphicsBack.DrawLine(penT, tl.x1 - curmappos.X, tl.y1 - curmappos.Y,
                                              tl.x2 - curmappos.X, tl.y2 - curmappos.Y);
                    }
                } while (++i < arrLines.Count);
                penT.Dispose();

            }
        }

        // рисование спутника
        if (gps.GpsState == OpenNETCF.IO.Serial.GPS.StatusType.OK)
        {

            #region Получение курсора движения

            System.Drawing.Pen penDir;
            if (day_map)
                penDir = new System.Drawing.Pen(System.Drawing.Color.Black);
            else
                penDir = new System.Drawing.Pen(System.Drawing.Color.White);

            penDir.Width = 1;

            System.Drawing.SolidBrush br1 = new System.Drawing.SolidBrush(System.Drawing.Color.LightGray);
            System.Drawing.SolidBrush br2 = new System.Drawing.SolidBrush(System.Drawing.Color.DarkGray);

            // A moving fix is drawn as a two-tone arrow pointing along curdirection, and a
            // stationary fix as a 15 px circle. curdirection is in screen degrees: 0 points right,
            // and values increase clockwise because y grows downward.
            if (curspeed != 0)
            {
                // НАПРАВЛЕНИЕ СТРЕЛКИ
                // Нахождение угла в радианах в соответствии с системой координат экрана
                double dq = curdirection / 180.0;
                dq = dq * Math.PI;

                // Координаты отрицательной стрелки
                int x0_ = Convert.ToInt32(cursatpos.X + Math.Cos(dq) * arrow_2len);
                // Tip of the arrow, arrow_2len pixels ahead of the position. Example: position
                // (100, 100) with direction 0 gives tip (115, 100).
                int y0_ = Convert.ToInt32(cursatpos.Y + Math.Sin(dq) * arrow_2len);

                // Координаты крыла 1-го
                double dv = dq - arrow_2ang;
                int x1_ = Convert.ToInt32(x0_ - Math.Cos(dv) * 2 * arrow_2len);
                // Each wing goes back 2 * arrow_2len from the tip, at arrow_2ang either side of
                // the heading. For direction 0 the wings land at about (87, 110) and (87, 90).
                int y1_ = Convert.ToInt32(y0_ - Math.Sin(dv) * 2 * arrow_2len);

                // Координаты крыла 2-го
                double du = dq + arrow_2ang;
                int x2_ = Convert.ToInt32(x0_ - Math.Cos(du) * 2 * arrow_2len);
                int y2_ = Convert.ToInt32(y0_ - Math.Sin(du) * 2 * arrow_2len);

                // Координаты положительной стрелки
                int x3_ = Convert.ToInt32(cursatpos.X - Math.Cos(dq) * arrow_2len / 3);
                // Tail notch, arrow_2len / 3 behind the position: (95, 100) in the example.
                int y3_ = Convert.ToInt32(cursatpos.Y - Math.Sin(dq) * arrow_2len / 3);

                // Выполнение чертежа
                System.Drawing.Point[] points2 = new System.Drawing.Point[3];
                points2[0].X = x0_ - curmappos.X; points2[0].Y = y0_ - curmappos.Y;
                points2[1].X = x1_ - curmappos.X; points2[1].Y = y1_ - curmappos.Y;
                points2[2].X = x3_ - curmappos.X; points2[2].Y = y3_ - curmappos.Y;
                // The arrow is filled as two triangles, tip-wing1-tail and tip-wing2-tail, in
                // light and dark grey. This gives it a shaded look.
                graphicsBack.FillPolygon(br1, points2);
                graphicsBack.DrawPolygon(penDir, points2);

                points2[1].X = x2_ - curmappos.X; points2[1].Y = y2_ - curmappos.Y;
                graphicsBack.FillPolygon(br2, points2);
                graphicsBack.DrawPolygon(penDir, points2);
            }
            else
            {
                graphicsBack.FillEllipse(br1, cursatpos.X - curmappos.X - 7, cursatpos.Y - curmappos.Y - 7, 15, 15);
                graphicsBack.DrawEllipse(penDir, cursatpos.X - curmappos.X - 7, cursatpos.Y - curmappos.Y - 7, 15, 15);
            }
            penDir.Dispose();
            br1.Dispose();
            br2.Dispose();
            #endregion
        }

        System.Drawing.Imaging.ImageAttributes imageAtt = new System.Drawing.Imaging.ImageAttributes();
        // Pure white pixels in the overlay bitmaps are drawn transparent.
        imageAtt.SetColorKey(System.Drawing.Color.White, System.Drawing.Color.White);

        System.Drawing.Rectangle dishRect = new System.Drawing.Rectangle(0, 0, bmpDish.Width, bmpDish.Height);

        // рисование тарелки
        if (gps.GpsState == OpenNETCF.IO.Serial.GPS.StatusType.OK)
        {
            // с прозрачным фоном !!!
            graphicsBack.DrawImage(bmpDish, dishRect, 0, 0, bmpDish.Width, bmpDish.Height, System.Drawing.GraphicsUnit.Pixel, imageAtt);
        }
        else
        {
            // с прозрачным фоном !!!
            graphicsBack.DrawImage(bmpDishGray, dishRect, 0, 0, bmpDishGray.Width, bmpDishGray.Height, System.Drawing.GraphicsUnit.Pixel, imageAtt);
        }

        // The traffic icon is in colour while lines are loaded. An empty list, including the list
        // cleared after a failed download, shows the grey icon.
        System.Drawing.Rectangle trafRect = new System.Drawing.Rectangle(bmpDish.Width + 10, 0, bmpTraf.Width, bmpTraf.Height);

        // рисование обработчика пробок
        if (arrLines.Count != 0)
        {
            // с прозрачным фоном !!!
            graphicsBack.DrawImage(bmpTraf, trafRect, 0, 0, bmpTraf.Width, bmpTraf.Height, System.Drawing.GraphicsUnit.Pixel, imageAtt);
        }
        else
        {
            // с прозрачным фоном !!!
            graphicsBack.DrawImage(bmpTrafGray, trafRect, 0, 0, bmpTrafGray.Width, bmpTrafGray.Height, System.Drawing.GraphicsUnit.Pixel, imageAtt);
        }

        // The crosshair appears only in manual mode while the GPS is OK, as the cue that tapping
        // it re-enables auto-centring.
        System.Drawing.Rectangle goalRect = new System.Drawing.Rectangle(0, this.ClientSize.Height - bmpGoal.Height, bmpGoal.Width, bmpGoal.Height);

        // рисование мыши (прицела)
        if (!(auto_gps || gps.GpsState != OpenNETCF.IO.Serial.GPS.StatusType.OK))
        {
            // с прозрачным фоном !!!
            graphicsBack.DrawImage(bmpGoal, goalRect, 0, 0, bmpGoal.Width, bmpGoal.Height, System.Drawing.GraphicsUnit.Pixel, imageAtt);
        }
        
        // рисование кнопки дневной/ночной карты
        if (day_map)
        {
            graphicsBack.DrawImage(bmpDay, this.ClientSize.Width - bmpDay.Width, this.ClientSize.Height - bmpDay.Height);
        }
        else
        {
            graphicsBack.DrawImage(bmpNight, this.ClientSize.Width - bmpNight.Width, this.ClientSize.Height - bmpNight.Height);
        }

        // рисование кнопки выхода
        System.Drawing.Rectangle exitRect = new System.Drawing.Rectangle(
            this.ClientSize.Width - bmpExit.Width, 0, bmpExit.Width, bmpExit.Height);

        // с прозрачным фоном !!!
        graphicsBack.DrawImage(bmpExit, exitRect, 0, 0, bmpExit.Width, bmpExit.Height, System.Drawing.GraphicsUnit.Pixel, imageAtt);
        
        
        // ***** выполнение принудительного переноса буфера окна
        // Здесь рисуется на переднем экране

        // выгрузка в передний контейнер
        System.Drawing.Rectangle rectSource = new System.Drawing.Rectangle();
        System.Drawing.Rectangle rectDest = new System.Drawing.Rectangle();

        rectSource.X = 0;
        rectSource.Y = 0;
        rectSource.Width = bmpBack.Width;
        rectSource.Height = bmpBack.Height;
        rectDest.X = 0;
        rectDest.Y = 0;
        rectDest.Width = bmpBack.Width;
        rectDest.Height = bmpBack.Height;

        // Из обратного массива копируется на передний экран
        g.DrawImage(bmpBack, rectSource, rectDest, System.Drawing.GraphicsUnit.Pixel);

        imageAtt.Dispose();
    }
    
    /// <summary>
    /// Creates the shared arrays before starting the threads that use them. The configuration is
    /// read before the GPS starts; the GPS events may then fire at any time.
    /// </summary>
    void FormMain_Load(object sender, System.EventArgs e)
	{
        // запуск стартовой формы
        formStart = new FormStart();
        formStart.Parent = this;
        formStart.Show();

        int i, j;

        // инициализация массива фрагментов карты - все элементы изначально пустые
        arrBmps = new System.Drawing.Bitmap[MAX_MAPS, MAX_MAPS];

        for(i = 0; i < MAX_MAPS; ++i)
            for (j = 0; j < MAX_MAPS; ++j)
                arrBmps[i, j] = null;


        // инициализация массива линий
        arrLines = new System.Collections.Generic.List<TrafLine>();
        
        // начальная центральная точка
        curmappos.X = 2700; 
        // Initial top-left of the view in map pixels. It is used to compute the first curindex
        // before the loader starts.
        curmappos.Y = 1800; 

        // тут идет настройка прорисовки окна
        curindex.X = curmappos.X / W;
        curindex.Y = curmappos.Y / H;
        // This uses the outer Size, not ClientSize. counti and countj are fixed here and are never
        // recomputed if the form resizes.
        counti = this.Size.Width / W + 1;
        countj = this.Size.Height / H + 1;
	
        // запуск потока загрузки карт
        waitOperateBmps = new System.Threading.AutoResetEvent(false);
        threadOperateBmps = new System.Threading.Thread(
                                new System.Threading.ThreadStart(OperateBmps));

        // установка приоритета
        threadOperateBmps.Priority = System.Threading.ThreadPriority.BelowNormal;
        threadOperateBmps.IsBackground = true;
        threadOperateBmps.Start();

        // запуск потока обработки пробок
        waitTraf = new System.Threading.AutoResetEvent(false);
        threadTraf = new System.Threading.Thread(
            new System.Threading.ThreadStart(OperateTraf));

        threadTraf.Priority = System.Threading.ThreadPriority.Normal;
        threadTraf.IsBackground = true;
        threadTraf.Start();
                
        string execute_dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // synevia.inf must exist. Its first line is the port name and its second is the baud rate
        // as a decimal number; a non-numeric rate throws from Convert.ToInt32.
        string configfilepath = System.IO.Path.Combine(execute_dir, "synevia.inf");

        string comport;
        string baudrate;

        using (System.IO.StreamReader sr = new System.IO.StreamReader(configfilepath))
        {
            comport = sr.ReadLine();
            baudrate = sr.ReadLine();
            sr.Close();
        }
    
        gps = new OpenNETCF.IO.Serial.GPS.GPS();
        gps.ComPort = comport;
        // A rate not listed here leaves BaudRate and MinBaudRate at the library defaults.
        // MaxBaudRate is always 115200.
        switch (Convert.ToInt32(baudrate))
        {
            case 2400 : gps.BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_2400;
                        gps.MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_2400;
                        break;
            case 4800 : gps.BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_4800;
                        gps.MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_4800;
                        break;
            case 9600: gps.BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_9600;
                       gps.MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_9600;
                       break;
            case 14400: gps.BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_14400;
                        gps.MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_14400;
                        break;
            case 19200: gps.BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_19200;
                        gps.MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_19200;
                        break;
            case 38400: gps.BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_38400;
                        gps.MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_38400;
                       break;
            case 56000: gps.BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_56000;
                        gps.MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_56000;
                        break;
            case 115200: gps.BaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_115200;
                        gps.MinBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_115200;
                        break;
        }
        gps.MaxBaudRate = OpenNETCF.IO.Serial.BaudRates.CBR_115200;
        gps.GpsCommState += new OpenNETCF.IO.Serial.GPS.GPS.GpsCommStateEventHandler(Gps_Connect);
        gps.Position += new OpenNETCF.IO.Serial.GPS.GPS.PositionEventHandler(Gps_Position);

        predsatpos.X = 0;
        predsatpos.Y = 0;

        cursatpos.X = 0;
        cursatpos.Y = 0;
        gps.Start();
    } // private void FormMain_Load(object sender, System.EventArgs e)

    /// <summary>
    /// Running turns auto-centring back on. Stopped tries the next port number in 1..19, wrapping
    /// 19 to 1, and restarts, so a missing receiver is probed round-robin.
    /// </summary>
    void Gps_Connect(object sender, OpenNETCF.IO.Serial.GPS.GpsCommStateEventArgs e)
    {
        if(e.State == States.Running)
        {
            // Autocentering
            auto_gps = true;
        }
        else if(e.State == States.Stopped)
        {
            if(com == 19)
                com=1;
            else
                ++com;

            gps.ComPort = "COM" + com.ToString() + ":";
            gps.Start();
        }
    }

    void Gps_Move(object sender, OpenNETCF.IO.Serial.GPS.Movement mov)
    {
    }

    /// <summary>
    /// Converts the fix to map pixels. Example: 0.01 degrees east of SLon gives 0.01 * 15855.83,
    /// about 159 px.
    /// </summary>
    void Gps_Position(object sender, OpenNETCF.IO.Serial.GPS.Position pos)
    {
        predsatpos.X = cursatpos.X;
        predsatpos.Y = cursatpos.Y;
        cursatpos.X = Convert.ToInt32((gps.Pos.Longitude_Decimal - SLon) * DLon);
        cursatpos.Y = Convert.ToInt32((SLat - gps.Pos.Latitude_Decimal) * DLat);
    }

    /// <summary>
    /// dx and dy are finger motion, so the view origin moves the opposite way and the map follows
    /// the finger. The loader is woken only when the top-left tile index changes, because only then
    /// can the needed tile set differ.
    /// </summary>
    void MoveMap(int dx, int dy)
    {
        int oldi = curindex.X;
        int oldj = curindex.Y;

        curmappos.X -= dx;
        curmappos.Y -= dy;
        
        curindex.X = curmappos.X / W;
        curindex.Y = curmappos.Y / H;

        // Direction of the last tile change. OperateBmps reads it to decide which side gets
        // reserve tiles.
        curindexmove.X = curindex.X - oldi;
        curindexmove.Y = curindex.Y - oldj;

        if(curindexmove.X != 0 || curindexmove.Y != 0)
            waitOperateBmps.Set(); // to call OperateBmps

        if(dx != 0 || dy != 0)
            this.Invalidate();
    }

    /// <summary>
    /// поток загружает необходимые картинки в массив
    /// по текущим координатам системы
    /// </summary>
    void OperateBmps()
    {
        int needXBeg, needYBeg, needXEnd, needYEnd;
        int i, j;
        string strBmpCurPath;
        string strBmpCurDir;

        do
        {
            // Needed window: the visible tiles plus RESERVE_MAPS on each side, clamped to the
            // grid. Example: curindex.X 7 and counti 2 give columns 4..11.
            needXBeg = curindex.X - RESERVE_MAPS;
            needYBeg = curindex.Y - RESERVE_MAPS;

            // проверка правильности инцидексов
            if (needXBeg < 0) needXBeg = 0;
            if (needYBeg < 0) needYBeg = 0;

            needXEnd = curindex.X + counti + RESERVE_MAPS - 1;
            needYEnd = curindex.Y + countj + RESERVE_MAPS - 1;
        
            // максимально возможные по ресурсам координаты карты
            if (needXEnd >= MAX_MAPS) 
                needXEnd = MAX_MAPS - 1;

            if (needYEnd >= MAX_MAPS) 
                needYEnd = MAX_MAPS - 1;

            // очищение массива: смотрим, содержатся ли фотографии в новом рабочем окне, и определяем, нужно ли освобождать ресурсы.
            
            strBmpCurPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            strBmpCurDir = System.IO.Path.Combine(strBmpCurPath, strMapsDir);
                                  
            // Tiles outside the full window are disposed under lock, so mdraw never draws a
            // disposed bitmap.
            lock (arrBmps)
            for (i = 0; i < MAX_MAPS; ++i)
				for (j = 0; j < MAX_MAPS; ++j)
                {
                    // очистка
                    if (i < needXBeg || i > needXEnd || j < needYBeg || j > needYEnd)
                    {
                        if (arrBmps[i, j] != null)
                        {
                            arrBmps[i, j].Dispose();
                            arrBmps[i, j] = null;
                        }
                    }
                }

            // определение необхимых координат в массиве изображений: смотрим в какую сторону будем перетаскивать окно
            if (curindexmove.X < 0) { needXEnd = Math.Min(curindex.X + counti, MAX_MAPS - 1); }
            if (curindexmove.Y < 0) { needYEnd = Math.Min(curindex.Y + countj, MAX_MAPS - 1); }
            if (curindexmove.X > 0) { needXBeg = Math.Max(curindex.X, 0); }
            if (curindexmove.Y > 0) { needYBeg = Math.Max(curindex.Y, 0); }

            // добавление фотографий в массив в соответствии с необходимыми координатами
		    for(i = needXBeg; i <= needXEnd; ++i)
			    for(j = needYBeg; j <= needYEnd; ++j)
			    {
				    if(arrBmps[i, j] != null)
                        continue;

                    // Tiles are named "i_j.png". A missing file leaves the cell null, and mdraw
                    // leaves that area in the background colour.
                    string strBmpCurName = i.ToString() + "_" + j.ToString() + ".png";
                    strBmpCurPath = System.IO.Path.Combine(strBmpCurDir, strBmpCurName);
                    if (!System.IO.File.Exists(strBmpCurPath)) continue;

                    // данные - не просто маркеры, так что при изменении их с помощью массива - нужно
                    // убирать
                    arrBmps[i, j] = new System.Drawing.Bitmap(strBmpCurPath);
			    }

            // загрузка графических ресурсов
            if (bmpDish == null)
            {
                // Overlay images come from the form's embedded resources. They are loaded once, on
                // the first pass.
                System.Resources.ResourceManager resMng = new 
                    System.Resources.ResourceManager("Synevia.FormMain", System.Reflection.Assembly.GetExecutingAssembly());

                bmpDish = (System.Drawing.Bitmap)resMng.GetObject("dish");
                bmpDishGray = (System.Drawing.Bitmap)resMng.GetObject("dish_gray");
                bmpExit = (System.Drawing.Bitmap)resMng.GetObject("exit");
                bmpDay = (System.Drawing.Bitmap)resMng.GetObject("day");
                bmpNight = (System.Drawing.Bitmap)resMng.GetObject("night");
                bmpGoal = (System.Drawing.Bitmap)resMng.GetObject("goal");
                bmpTraf = (System.Drawing.Bitmap)resMng.GetObject("traf");
                bmpTrafGray = (System.Drawing.Bitmap)resMng.GetObject("traf_gray");
            }

            bBmpLoaded = true;

            // Sleeps until MoveMap or the day/night toggle signals. A signal set during a pass is
            // kept by the AutoResetEvent, so the next pass still runs.
            waitOperateBmps.WaitOne();
    
        } while(true);
    }

    /// <summary>
    /// Reads the next integer from s and removes it from the front of s. Leading non-digit
    /// characters are skipped, and the single character after the number is consumed as its
    /// delimiter. Returns -1 and leaves s empty when no digits remain. Example: "12,-5;" returns 12
    /// and leaves "-5;".
    /// </summary>
    int get_Number(ref string s)
    {
        string v = "";
        for(int i = 0; i < s.Length; ++i)
        {
            if ((Convert.ToInt16(s[i]) >= 48 && Convert.ToInt16(s[i]) <= 57) ||
                    s[i] == '-')
                v += s[i];
            else
            if(v != "")
            {
                s = s.Substring(i + 1, s.Length - i - 1);
                return Convert.ToInt32(v);
            }
        }

        s = "";
        return v != "" ? Convert.ToInt32(v) : -1;
        
    }

    /// <summary>
    /// First, once per thread start, a server integer is compared with cur_ver. If it is larger, a
    /// file is downloaded and renamed to Synevia.tmp, replacing any earlier copy. Any failure there
    /// is ignored. The loop then refreshes arrLines on each waitTraf signal.
    /// </summary>
    void OperateTraf()
    {
        System.Net.HttpWebRequest webrequest;
        System.Net.HttpWebResponse webResponse = null;
        System.IO.Stream stream; 
        System.IO.StreamReader sreader;
        string s;

        // Проверка новой версии программы
        try
        {
            webrequest =
                (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://www.trafficmap.example/curver.php");
            webrequest.Timeout = 15000;
            webResponse = (System.Net.HttpWebResponse)webrequest.GetResponse();
            stream = webResponse.GetResponseStream();
            sreader = new System.IO.StreamReader(stream);
            s = sreader.ReadToEnd();
            webResponse.Close();
            sreader.Close();

            if (Convert.ToInt32(s) > cur_ver)
            {
                string strFileDir;
                string downloadpath;

                strFileDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                downloadpath = System.IO.Path.Combine(strFileDir, "Syneviatmp.tmp");
                if (FileDownloader.DownloadFile("http://www.trafficmap.example/Synevia.exe", downloadpath))
                {
                    string updatepath = System.IO.Path.Combine(strFileDir, "Synevia.tmp");
                    if (System.IO.File.Exists(updatepath))
                      System.IO.File.Delete(updatepath);

                    System.IO.File.Move(downloadpath, updatepath);
                }
            }
        }
        catch (Exception)
        {
            if (webResponse != null)
                webResponse.Close();
        }
     
        do
        {
             try
             {
                // Создание потока вэб-запроса
                webrequest =
                    (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://www.trafficmap.example/trafficm.php");
                webrequest.Timeout = 15000;
   
                webResponse = (System.Net.HttpWebResponse)webrequest.GetResponse();
                stream = webResponse.GetResponseStream();
                sreader = new System.IO.StreamReader(stream);

                s = sreader.ReadToEnd();
            
                webResponse.Close();
                sreader.Close();

                // The list is rebuilt inside one lock, so mdraw sees either the old set or the
                // complete new set.
                lock (arrLines)
                {
                    arrLines.Clear();

                    int x = 0;
                    int y = 0;
                    int target_x = 0;
                    int target_y = 0;
                    int type = -1;

                    // Response format: a colour code, then a start x,y, then target x,y pairs
                    // chained into segments until a target x of 0, then the next colour code.
                    // Example: "2 10 20 30 40 0" gives one orange segment (10+iLon, 20+iLat) to
                    // (30+iLon, 40+iLat).
                    type = get_Number(ref s);

                    while (s.Length > 0)
                    {
                        x = get_Number(ref s) + iLon;
                        y = get_Number(ref s) + iLat;
                        target_x = get_Number(ref s);

                        while (target_x != 0 && s.Length > 0)
                        {
                            target_x += iLon;

                            TrafLine tl = new TrafLine();
                            tl.color = type;
                            target_y = get_Number(ref s) + iLat;
                            tl.x1 = x;
                            tl.y1 = y;
                            tl.x2 = target_x;
                            tl.y2 = target_y;
                            
                            arrLines.Add(tl);

                            // Each target becomes the start of the next segment, so a run of pairs
                            // forms a connected polyline.
                            x = target_x;
                            y = target_y;
                            target_x = get_Number(ref s);
                        }

                        type = get_Number(ref s);
                    }

                }
            }
            catch (Exception)
            {
                if (webResponse != null)
                    webResponse.Close();

                // Clearing on failure makes mdraw show the grey traffic icon and draw no lines.
                lock (arrLines)
                {
                    arrLines.Clear();
                }
            }

            waitTraf.WaitOne();


        } while (true);
    }


    /// <summary>
    /// Does nothing until the loader's first pass. Without a GPS fix it only repaints, so the view
    /// stays where the user left it.
    /// </summary>
    void timerPaint_Tick(object sender, System.EventArgs e)
    {
        if (!bBmpLoaded)
        {
            return;
        }

        formStart.stop = true;
        
        // По таймеру: если нет гпс, то просто отбновить поле -
        if (gps.GpsState != OpenNETCF.IO.Serial.GPS.StatusType.OK)
        {
            this.Invalidate();
            return;
        }
        
        // При автоцентровании - перемещение карты в соответствии с положением в gps
        if(auto_gps)
            MoveMap( -cursatpos.X + this.ClientSize.Width / 2 + curmappos.X,
                     -cursatpos.Y + this.ClientSize.Height / 2 + curmappos.Y);

        // Перерасчет скорости
        predlong = curlong;
        predlat = curlat;

        curlong = (gps.Pos.Longitude_Decimal - SLon) * DLon;
        curlat = (SLat - gps.Pos.Latitude_Decimal) * DLat;

        // On the first fix the previous value is taken as the current one. This gives speed 0
        // instead of a jump from the origin.
        if(predlong == 0)
        {
            predlong = curlong;
            predlat = curlat;
        }
        
        double diflong = curlong - predlong;
        double diflat = curlat - predlat;

        // Смещение в метрах
        // В смещение в угловые минуты преобразовывать нельзя, 
        // т.к. это не одни и те же единицы измерения.
        double xmetr = G2MX * diflong / DLon;
        // Dividing by DLon and DLat turns the map-unit difference back into degrees, and G2MX and
        // G2MY then give metres.
        double ymetr = G2MY * diflat / DLat;

        // путь в километрах
        double walkxy = Math.Sqrt(xmetr * xmetr + ymetr * ymetr) / 1000.0;

        // Время за интервал в часах
        double walktime = Convert.ToDouble(timerPaint.Interval) / 1000.0 / 3600.0;
        
        // Movements of 1 m or less count as standing still, which also selects the circle marker.
        if(walkxy > 0.001)
            curspeed = Convert.ToInt32(walkxy / walktime);
        else
            curspeed = 0;

        // Перерасчет направления стрелки
        double angdir = 0;

        if(diflong != 0)        
            angdir = Math.Atan(diflat / diflong);
        
        // Atan only covers -90..90 degrees, so westward motion adds 180 and east-northward motion
        // (negative diflat on screen) adds 360. The result is in 0..360. Example: diflong -1 and
        // diflat 1 give -45 + 180 = 135.
        if((diflong < 0 && diflat <= 0) || 
            (diflong < 0 && diflat > 0))
            angdir += Math.PI;
        
        if(diflong > 0 && diflat < 0)
            angdir += 2 * Math.PI;
        
        curdirection = Convert.ToInt32(angdir * 180 / Math.PI);
        
        this.Invalidate();
    }

    void FormMain_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
    {
        if (!bBmpLoaded)
        {
            return;
        }

        mdraw(e.Graphics);
    }


    /// <summary>
    /// Empty, so the form background is not erased before each paint. mdraw covers the whole client
    /// area itself.
    /// </summary>
    protected override void OnPaintBackground (System.Windows.Forms.PaintEventArgs e)
    {
    }

    /// <summary>
    /// Hit tests run in this order: exit, crosshair (only while GPS is OK), day/night. A tap
    /// elsewhere switches to manual mode. drag is set in every case, so a press that starts on a
    /// button and then moves also drags the map.
    /// </summary>
    void FormMain_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        drag = true;

        curmousepos.X = e.X;
        curmousepos.Y = e.Y;
        
        // проверка попадания курсора мыши в кнопку выхода
        if (rectExit.Contains(e.X, e.Y))
        {
            Close();
        }
        else
        {
            // проверка попадания курсора мыши в кнопку центрирования по гпс
            if (rectGoal.Contains(e.X, e.Y) && gps.GpsState == OpenNETCF.IO.Serial.GPS.StatusType.OK)
            {
                auto_gps = true;
                // Ticks once at once so the map recentres without waiting for the timer.
                timerPaint_Tick(null, null);
            }
            else
            {
                // проверка попадания курсора мыши в кнопку дневной/ночной карты
                if (rectDay.Contains(e.X, e.Y))
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    day_map = !day_map;
                    
                    if (day_map)
                        strMapsDir = "maps";
                    else
                        strMapsDir = "nmaps";

                    // All tiles are disposed because the whole cache now belongs to the other
                    // folder. The loader is then woken to refill the window from the new folder.
                    lock (arrBmps)
                    for (int i = 0; i < MAX_MAPS; ++i)
                        for (int j = 0; j < MAX_MAPS; ++j)
                            // очистка
                            if (arrBmps[i, j] != null)
                            {
                                arrBmps[i, j].Dispose();
                                arrBmps[i, j] = null;
                            }

                    waitOperateBmps.Set();
                    this.Invalidate();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
 
                }
                else
                {
                    auto_gps = false;
                }
             }
        }
    }

    void FormMain_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        // карта перетаскивается, если нажата кнопка мыши
        if (drag)
        {
            // The delta is taken from the last reported position, so each move event shifts the
            // map only by the motion since the previous event.
            int dx = e.X - curmousepos.X;
            int dy = e.Y - curmousepos.Y;
            curmousepos.X = e.X;
            curmousepos.Y = e.Y;

            MoveMap(dx, dy);
        }
    }

    void FormMain_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        drag = false;
    }

    /// <summary>
    /// Disposes the loaded tiles and stops the GPS. The worker threads are background threads and
    /// end with the process.
    /// </summary>
    void FormMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Clear the image resources
        for (int i = 0; i < MAX_MAPS; ++i)
            for (int j = 0; j < MAX_MAPS; ++j)
                if (arrBmps[i, j] != null)
                {
                    arrBmps[i, j].Dispose();
                }

        if (gps != null)
            gps.Stop();
    }

    /// <summary>
    /// Wakes the traffic thread every timer interval. If a download is still running, the event
    /// stays set, and the next wait returns at once.
    /// </summary>
    void timerTraf_Tick(object sender, System.EventArgs e)
    {
        waitTraf.Set();
    }

    protected override void Dispose(bool disposing)
    {

        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    void InitializeComponent()
    {
        this.timerPaint = new System.Windows.Forms.Timer();
        this.timerTraf = new System.Windows.Forms.Timer();
        this.SuspendLayout();
        // 
        // timerPaint
        // 
        this.timerPaint.Enabled = true;
        this.timerPaint.Interval = 1534;
        this.timerPaint.Tick += new System.EventHandler(this.timerPaint_Tick);
        // 
        // timerTraf
        // 
        this.timerTraf.Enabled = true;
        this.timerTraf.Interval = 20000;
        this.timerTraf.Tick += new System.EventHandler(this.timerTraf_Tick);
        // 
        // FormMain
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        this.ClientSize = new System.Drawing.Size(478, 247);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "FormMain";
        this.Text = "Synevia";
        this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        this.Load += new System.EventHandler(this.FormMain_Load);
        this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.FormMain_MouseUp);
        this.Paint += new System.Windows.Forms.PaintEventHandler(this.FormMain_Paint);
        this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormMain_MouseDown);
        this.Closing += new System.ComponentModel.CancelEventHandler(this.FormMain_Closing);
        this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormMain_MouseMove);
        this.ResumeLayout(false);

    }
    #endregion
}
}
