// Stand-in for Eto.Forms, namespace Eto.Forms: windows, screen and the application loop on System.Windows.Forms, only the members TalvoLia's launcher calls.
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Eto.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    public class Screen
    {
        /// <summary>
        /// Both areas always come from the primary screen in this stub, unlike Eto, where a
        /// window's Screen is the one the window is mostly on.
        /// </summary>
        public RectangleF WorkingArea { get { return new RectangleF(SWF.Screen.PrimaryScreen.WorkingArea); } }
        public RectangleF Bounds { get { return new RectangleF(SWF.Screen.PrimaryScreen.Bounds); } }

        public float RealScale
        {
            get
            {
                using (System.Drawing.Graphics _Graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    return _Graphics.DpiX / 96f;
                }
            }
        }
    }

    public abstract class Window : Panel
    {
        Icon _Icon;
        MenuBar _Menu;

        internal Window() : base(new SWF.Form { StartPosition = SWF.FormStartPosition.CenterScreen })
        {
            NativeForm.FormClosing += (_s, _e) =>
            {
                CancelEventArgs _Args = new CancelEventArgs(_e.Cancel);
                Closing?.Invoke(this, _Args);
                _e.Cancel = _Args.Cancel;
            };
            NativeForm.FormClosed += (_s, _e) => Closed?.Invoke(this, EventArgs.Empty);
            NativeForm.Shown += (_s, _e) => OnLoadComplete(EventArgs.Empty);
        }

        internal SWF.Form NativeForm { get { return (SWF.Form)Native; } }

        public event EventHandler<EventArgs> Closed;
        public event EventHandler<CancelEventArgs> Closing;

        public string Title
        {
            get { return NativeForm.Text; }
            set { NativeForm.Text = value; }
        }

        public Point Location
        {
            get { return new Point(NativeForm.Left, NativeForm.Top); }
            set
            {
                NativeForm.StartPosition = SWF.FormStartPosition.Manual;
                NativeForm.Location = new System.Drawing.Point(value.X, value.Y);
            }
        }

        public Icon Icon
        {
            get { return _Icon; }
            set { _Icon = value; NativeForm.Icon = value?.NativeIcon; }
        }

        public virtual MenuBar Menu
        {
            get { return _Menu; }
            set
            {
                if (_Menu != null)
                {
                    NativeForm.Controls.Remove(_Menu.Native);
                }
                _Menu = value;
                if (value != null)
                {
                    value.Native.Dock = SWF.DockStyle.Top;
                    NativeForm.Controls.Add(value.Native);
                    value.Native.SendToBack();
                }
                NativeForm.MainMenuStrip = value?.Native;
            }
        }

        public Screen Screen { get; } = new Screen();

        // closes the window if it is open; closing a closed window does nothing
        public virtual void Close()
        {
            if (!NativeForm.IsDisposed && NativeForm.Visible)
            {
                NativeForm.Close();
            }
        }
    }

    public class Form : Window
    {
        public void Show()
        {
            if (NativeForm.Visible)
            {
                NativeForm.Activate();
            }
            else
            {
                NativeForm.Show();
            }
        }
    }

    public class Dialog : Window
    {
        // blocks in a nested loop until the dialog is closed
        public void ShowModal(Control owner)
        {
            NativeForm.ShowInTaskbar = false;
            NativeForm.StartPosition = SWF.FormStartPosition.CenterParent;
            SWF.Form _Owner = owner?.Native.FindForm();
            Application.Modal(() => NativeForm.ShowDialog(_Owner != null && _Owner.Visible ? _Owner : null));
        }
    }

    public class Application : Widget
    {
        readonly Thread _UIThread;
        SynchronizationContext _Context;
        Form _MainForm;
        bool _Quitting;

        public Application(Eto.Platform platform)
        {
            Instance = this;
            Eto.Platform.Current = platform;
            _UIThread = Thread.CurrentThread;
        }

        public static Application Instance { get; private set; }

        /// <summary>
        /// This stub always gives Control, while Eto gives the platform's usual shortcut modifier,
        /// which is Application (Command) on macOS.
        /// </summary>
        public Keys CommonModifier { get { return Keys.Control; } }

        // runs the loop until the main form is closed; returns at once if Quit was called before
        public virtual void Run(Form mainForm)
        {
            if (_Quitting)
            {
                return;
            }
            _MainForm = mainForm;
            if (!(SynchronizationContext.Current is SWF.WindowsFormsSynchronizationContext))
            {
                SynchronizationContext.SetSynchronizationContext(new SWF.WindowsFormsSynchronizationContext());
            }
            _Context = SynchronizationContext.Current;
            // Mono's modal loops swallow the quit message: the loop is ended once no modal loop runs
            SWF.ApplicationContext _Loop = new SWF.ApplicationContext();
            mainForm.NativeForm.FormClosed += (_s, _e) => AtTopLevel(_Loop.ExitThread);
            mainForm.NativeForm.Show();
            SWF.Application.Run(_Loop);
            _Context = null;
            foreach (SWF.Form _Form in SWF.Application.OpenForms.Cast<SWF.Form>().ToArray())
            {
                _Form.Close();
            }
        }

        [ThreadStatic] static int _ModalDepth;
        [ThreadStatic] static Action _AtTopLevel;

        internal static T Modal<T>(Func<T> showDialog)
        {
            _ModalDepth++;
            try
            {
                return showDialog();
            }
            finally
            {
                if (--_ModalDepth == 0 && _AtTopLevel != null)
                {
                    Action _Action = _AtTopLevel;
                    _AtTopLevel = null;
                    _Action();
                }
            }
        }

        static void AtTopLevel(Action action)
        {
            if (_ModalDepth == 0)
            {
                action();
            }
            else
            {
                _AtTopLevel = action;
            }
        }

        // closes the main form, which its Closing handlers may cancel
        public void Quit()
        {
            if (_MainForm == null)
            {
                _Quitting = true;
            }
            else
            {
                _MainForm.Close();
            }
        }

        // runs the action on the UI thread and waits for it; dropped when no loop runs
        public virtual void Invoke(Action action)
        {
            SynchronizationContext _Context = this._Context;
            if (Thread.CurrentThread == _UIThread)
            {
                action();
            }
            else if (_Context != null)
            {
                _Context.Send(_State => action(), null);
            }
        }
    }
}
