/*
 * Keeps one help window at a time. ShowForm builds it when none is open, points its web view at
 * the given URL and shows it. Closing the window clears the static reference, so the next call
 * builds a new one. new Uri throws on a malformed URL.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Launcher
{
    // help viewer: one window with a web view; throws when the platform has no web view
    public class frmHelp : Form
    {
        #region insert_main_controls

        private WebView wbvHelp;

        private void InitializeComponent()
        {
            this.wbvHelp = new WebView();

            this.Title = "TalvoLia - Help";
            this.Size = new Size(1000, 760);
            this.Content = wbvHelp;
        }
        #endregion

        #region Variables

        static frmHelp _frmHelp = null;

        #endregion

        #region Constructor
        public frmHelp()
        {
            this.InitializeComponent();
            this.Closed += (_s, _e) => { _frmHelp = null; };
        }
        #endregion

        public static void ShowForm(string url)
        {
            if (_frmHelp == null)
            {
                _frmHelp = new frmHelp();
            }
            _frmHelp.wbvHelp.Url = new Uri(url);
            _frmHelp.Show();
        }
    }
}
