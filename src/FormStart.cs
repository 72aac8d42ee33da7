/*
 * Splash screen shown as a borderless, non-top-level child filling the main window; a 200 ms timer
 * polls the public stop flag and closes the form once it is set.
 */
using System;

namespace Synevia
{

// Стартовый экран: показывается внутри главного окна, пока загружаются карты и значки,
// и закрывается сам, когда главное окно выставляет stop
public class FormStart : System.Windows.Forms.Form
{
    // выставляется главным окном после загрузки карт и значков
    public bool stop = false;

    System.Windows.Forms.Label labelName;
    System.Windows.Forms.Label labelLoad;

    // Таймер проверки окончания загрузки
    System.Windows.Forms.Timer timerStop;

    public FormStart()
    {
        InitializeComponent();
    }

    void timerStop_Tick(object sender, System.EventArgs e)
    {
        if (stop)
        {
            // Disabling the timer first keeps later ticks from calling Close again.
            timerStop.Enabled = false;
            Close();
        }
    }

    #region Windows Form Designer generated code

    void InitializeComponent()
    {
        this.labelName = new System.Windows.Forms.Label();
        this.labelLoad = new System.Windows.Forms.Label();
        this.timerStop = new System.Windows.Forms.Timer();
        this.SuspendLayout();
        // 
        // labelName
        // 
        this.labelName.Dock = System.Windows.Forms.DockStyle.Fill;
        this.labelName.Font = new System.Drawing.Font("Arial", 28F, System.Drawing.FontStyle.Bold);
        this.labelName.ForeColor = System.Drawing.Color.Blue;
        this.labelName.Text = "Synevia";
        this.labelName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // labelLoad
        // 
        this.labelLoad.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.labelLoad.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular);
        this.labelLoad.Height = 40;
        this.labelLoad.Text = "Загрузка карт...";
        this.labelLoad.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // timerStop
        // 
        this.timerStop.Enabled = true;
        this.timerStop.Interval = 200;
        this.timerStop.Tick += new System.EventHandler(this.timerStop_Tick);
        // 
        // FormStart
        // 
        this.BackColor = System.Drawing.Color.White;
        this.Controls.Add(this.labelName);
        this.Controls.Add(this.labelLoad);
        this.Dock = System.Windows.Forms.DockStyle.Fill;
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.Name = "FormStart";
        this.Text = "Synevia";
        this.TopLevel = false;
        this.ResumeLayout(false);
    }
    #endregion
}
}
