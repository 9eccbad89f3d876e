// Stand-in for Eto.Forms, namespace Eto.Forms: controls and the table layout on System.Windows.Forms, only the members TalvoLia's launcher calls.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    public class BindableWidget : Widget
    {
    }

    public class Control : BindableWidget
    {
        internal readonly SWF.Control Native;

        internal Control(SWF.Control native)
        {
            Native = native;
        }

        public event EventHandler<EventArgs> LoadComplete;

        internal void OnLoadComplete(EventArgs e)
        {
            LoadComplete?.Invoke(this, e);
        }

        public virtual Size Size
        {
            get { return new Size(Native.Width, Native.Height); }
            // Sets the native size exactly as given. Real Eto treats -1 in either dimension as
            // automatic sizing, which this stub does not.
            set { Native.Size = new System.Drawing.Size(value.Width, value.Height); }
        }

        public virtual int Width { get { return Native.Width; } }
        public virtual int Height { get { return Native.Height; } }

        public void Invalidate()
        {
            Native.Invalidate(true);
            Native.Update();
        }
    }

    public abstract class Container : Control
    {
        internal Container(SWF.Control native) : base(native)
        {
        }
    }

    public class Panel : Container
    {
        Control _Content;

        internal Panel(SWF.Control native) : base(native)
        {
        }

        public Padding Padding
        {
            get { return Native.Padding.All; }
            set { Native.Padding = new SWF.Padding(value.All); }
        }

        public Control Content
        {
            get { return _Content; }
            set
            {
                if (_Content != null)
                {
                    Native.Controls.Remove(_Content.Native);
                }
                _Content = value;
                if (value != null)
                {
                    value.Native.Dock = SWF.DockStyle.Fill;
                    Native.Controls.Add(value.Native);
                    value.Native.BringToFront();
                }
            }
        }
    }

    // a collection that tells its owner when an item is added
    class NotifyingCollection<T> : Collection<T>
    {
        internal Action Changed;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Changed?.Invoke();
        }
    }

    public class TableCell
    {
        Control _Control;
        internal Action Changed;

        public bool ScaleWidth { get; set; }

        public Control Control
        {
            get { return _Control; }
            set { _Control = value; Changed?.Invoke(); }
        }
    }

    public class TableRow
    {
        public bool ScaleHeight { get; set; }
        public Collection<TableCell> Cells { get; } = new NotifyingCollection<TableCell>();
    }

    // Eto's rules: cells fill with their control, scaled columns/rows share the extra space,
    // the last column/row scales when none is marked, empty unscaled cells take no space.
    public class TableLayout : Container
    {
        public TableLayout() : base(new SWF.TableLayoutPanel())
        {
            Rows = new NotifyingCollection<TableRow> { Changed = Layout };
        }

        public Collection<TableRow> Rows { get; }

        void Layout()
        {
            SWF.TableLayoutPanel _Table = (SWF.TableLayoutPanel)Native;
            int _Columns = Rows.Count == 0 ? 0 : Rows.Max(_R => _R.Cells.Count);
            bool _AnyScaledColumn = Rows.Any(_R => _R.Cells.Any(_C => _C.ScaleWidth));
            bool _AnyScaledRow = Rows.Any(_R => _R.ScaleHeight);
            _Table.SuspendLayout();
            _Table.Controls.Clear();
            _Table.ColumnStyles.Clear();
            _Table.RowStyles.Clear();
            _Table.ColumnCount = _Columns;
            _Table.RowCount = Rows.Count;
            for (int _Column = 0; _Column < _Columns; _Column++)
            {
                TableCell[] _Cells = Rows.Where(_R => _Column < _R.Cells.Count).Select(_R => _R.Cells[_Column]).ToArray();
                bool _Scaled = _Cells.Any(_C => _C.ScaleWidth) || (!_AnyScaledColumn && _Column == _Columns - 1);
                _Table.ColumnStyles.Add(_Scaled ? new SWF.ColumnStyle(SWF.SizeType.Percent, 100) : _Cells.Any(_C => _C.Control != null) ? new SWF.ColumnStyle(SWF.SizeType.AutoSize) : new SWF.ColumnStyle(SWF.SizeType.Absolute, 0));
            }
            for (int _Row = 0; _Row < Rows.Count; _Row++)
            {
                bool _Scaled = Rows[_Row].ScaleHeight || (!_AnyScaledRow && _Row == Rows.Count - 1);
                _Table.RowStyles.Add(_Scaled ? new SWF.RowStyle(SWF.SizeType.Percent, 100) : new SWF.RowStyle(SWF.SizeType.AutoSize));
                for (int _Column = 0; _Column < Rows[_Row].Cells.Count; _Column++)
                {
                    TableCell _Cell = Rows[_Row].Cells[_Column];
                    _Cell.Changed = Layout;
                    if (_Cell.Control != null)
                    {
                        _Cell.Control.Native.Dock = SWF.DockStyle.Fill;
                        _Table.Controls.Add(_Cell.Control.Native, _Column, _Row);
                    }
                }
            }
            _Table.ResumeLayout(true);
        }
    }

    public class TextControl : Control
    {
        internal TextControl(SWF.Control native) : base(native)
        {
        }

        public virtual string Text
        {
            get { return Native.Text; }
            set { Native.Text = value; }
        }
    }

    public class Label : TextControl
    {
        /// <summary>
        /// AutoSize keeps the text on one line in this stub, whereas real Eto's Label wraps at word
        /// boundaries by default.
        /// </summary>
        public Label() : base(new SWF.Label { AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft })
        {
        }
    }

    public class Button : TextControl
    {
        public Button() : base(new SWF.Button())
        {
            Native.Click += (_s, _e) => Click?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> Click;
    }

    public class TextArea : TextControl
    {
        /// <summary>
        /// Word wrap is off here, while real Eto's TextArea wraps text by default.
        /// </summary>
        public TextArea() : base(new SWF.TextBox { Multiline = true, ScrollBars = SWF.ScrollBars.Both, WordWrap = false, MaxLength = int.MaxValue })
        {
        }

        public bool ReadOnly
        {
            get { return ((SWF.TextBox)Native).ReadOnly; }
            set { ((SWF.TextBox)Native).ReadOnly = value; }
        }

        public void Append(string text, bool scrollToCursor = false)
        {
            SWF.TextBox _TextBox = (SWF.TextBox)Native;
            _TextBox.AppendText(text);
            if (scrollToCursor)
            {
                _TextBox.SelectionStart = _TextBox.TextLength;
                _TextBox.ScrollToCaret();
            }
        }
    }

    public class ProgressBar : Control
    {
        /// <summary>
        /// The range is fixed at 0 to 100 in this stub, whereas real Eto's ProgressBar has settable
        /// MinValue and MaxValue, which default to 0 and 100.
        /// </summary>
        public ProgressBar() : base(new SWF.ProgressBar { Minimum = 0, Maximum = 100 })
        {
        }

        public int Value
        {
            get { return ((SWF.ProgressBar)Native).Value; }
            set { ((SWF.ProgressBar)Native).Value = Math.Max(0, Math.Min(100, value)); }
        }

        public bool Indeterminate
        {
            get { return ((SWF.ProgressBar)Native).Style == SWF.ProgressBarStyle.Marquee; }
            set { ((SWF.ProgressBar)Native).Style = value ? SWF.ProgressBarStyle.Marquee : SWF.ProgressBarStyle.Continuous; }
        }
    }

    public class WebView : Control
    {
        // what a platform supplies for a web view
        public new interface IHandler : Widget.IHandler
        {
            SWF.Control Control { get; }
            Uri Url { get; set; }
            bool BrowserContextMenuEnabled { get; set; }
        }

        public WebView() : this(Eto.Platform.Current?.CreateHandler(typeof(WebView)) as IHandler)
        {
        }

        WebView(IHandler handler) : base(handler?.Control ?? throw new NotSupportedException("This platform has no web view."))
        {
            Handler = handler;
        }

        public Uri Url
        {
            get { return ((IHandler)Handler).Url; }
            set { ((IHandler)Handler).Url = value; }
        }

        public bool BrowserContextMenuEnabled
        {
            get { return ((IHandler)Handler).BrowserContextMenuEnabled; }
            set { ((IHandler)Handler).BrowserContextMenuEnabled = value; }
        }
    }
}
