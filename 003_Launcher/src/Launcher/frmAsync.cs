/*
 * Modal progress dialog for background work. It shows a status line and a progress bar that is
 * either fixed or running, plus a Cancel button only while AllowCancel is true. The window can be
 * closed by the person only when Cancel is allowed. The code that opened it closes it through
 * Close, which marks the close so the Closing handler lets it through.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.ComponentModel;

namespace Launcher
{
    // modal progress dialog: a status line, a progress bar (0-100 or running) and, when allowed, a Cancel button
    public class frmAsync : Dialog
    {
        #region insert_main_controls

        private Label lblDescription;
        private ProgressBar prbProgress;
        private Button btnCancel;
        /// <summary>
        /// Holds the Cancel button only while AllowCancel is true, and is empty otherwise.
        /// </summary>
        private TableCell tbcCancel;

        private void InitializeComponent()
        {
            this.lblDescription = new Label();
            this.prbProgress = new ProgressBar();
            this.btnCancel = new Button() { Text = "Cancel" };
            this.tbcCancel = new TableCell();

            this.Padding = 10;
            this.Size = new Size(420, 140);

            this.Content = new TableLayout()
            {
                Rows =
                {
                    new TableRow() { ScaleHeight = true, Cells = { new TableCell() { Control = lblDescription, ScaleWidth = true }, new TableCell() } },
                    new TableRow() { Cells = { new TableCell() { Control = prbProgress, ScaleWidth = true }, tbcCancel } },
                }
            };
        }
        #endregion

        #region Variables

        private bool _AllowCancel;
        /// <summary>
        /// Set by Close just before the base close, so FrmAsync_Closing can tell a programmatic
        /// close from one started by the person.
        /// </summary>
        private bool _Closing = false;

        #endregion

        #region Constructor
        public frmAsync(string title, string description, bool allowCancel)
        {
            this.InitializeComponent();
            Title = title;
            Description = description;
            AllowCancel = allowCancel;
            // The button is only shown when cancelling is allowed, and Close marks the close as
            // programmatic, so this click always closes the dialog.
            btnCancel.Click += (_s, _e) => { Close(); };
            this.Closing += FrmAsync_Closing;
        }
        #endregion

        #region Properties

        public string Description
        {
            get { return lblDescription.Text; }
            set { lblDescription.Text = value ?? string.Empty; }
        }

        public double Progress
        {
            get { return prbProgress.Value; }
            // Math.Round rounds halves to even: 42.5 shows as 42 and 43.5 as 44.
            set { prbProgress.Value = (int) Math.Round(value); }
        }

        public bool AutoProgress
        {
            get { return prbProgress.Indeterminate; }
            set { prbProgress.Indeterminate = value; }
        }

        public bool AllowCancel
        {
            get { return _AllowCancel; }
            set
            {
                _AllowCancel = value;
                // Swapping the cell's control adds or removes the button in the layout.
                tbcCancel.Control = value ? btnCancel : null;
            }
        }

        #endregion

        public override void Close()
        {
            _Closing = true;
            base.Close();
        }

        void FrmAsync_Closing(object sender, CancelEventArgs e)
        {
            // without Cancel the person cannot close it; only the work that opened it does
            if (!_AllowCancel && !_Closing)
            {
                e.Cancel = true;
            }
            // Cleared after every Closing, so each later close attempt is judged afresh.
            _Closing = false;
        }
    }
}
