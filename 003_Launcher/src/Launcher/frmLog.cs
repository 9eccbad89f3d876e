/*
 * Read-only text window for log output. It starts with the given text, or empty for null, and
 * Append adds one line and scrolls to the end.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Launcher
{
    // Activity Log window: the lines of Server, Host and the launcher
    public class frmLog : Form
    {
        #region insert_main_controls

        private TextArea txaLog;

        private void InitializeComponent()
        {
            this.txaLog = new TextArea() { ReadOnly = true };

            this.Title = "Activity Log";
            this.Padding = 2;
            this.Size = new Size(800, 450);
            this.Content = txaLog;
        }
        #endregion

        #region Constructor
        public frmLog() : this(string.Empty)
        {
        }

        public frmLog(string log)
        {
            this.InitializeComponent();
            txaLog.Text = log ?? string.Empty;
        }
        #endregion

        public string Log
        {
            get { return txaLog.Text; }
        }

        public void Append(string text)
        {
            txaLog.Append(text + Environment.NewLine, true);
        }
    }
}
