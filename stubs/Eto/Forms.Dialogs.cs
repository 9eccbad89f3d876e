// Stand-in for Eto.Forms, namespace Eto.Forms: message box and about dialog on System.Windows.Forms, only the members TalvoLia's launcher calls.
using System;
using System.Diagnostics;
using Eto.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    /// <summary>
    /// Only OK and YesNo exist in this stub, while Eto's MessageBoxButtons also offers OKCancel and
    /// YesNoCancel.
    /// </summary>
    public enum MessageBoxButtons { OK, YesNo }

    /// <summary>
    /// Only Information and Question exist in this stub; Eto's MessageBoxType also has Warning and
    /// Error.
    /// </summary>
    public enum MessageBoxType { Information, Question }

    public enum DialogResult { None, Ok, Cancel, Yes, No }

    public static class MessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information)
        {
            return Show(null, text, caption, buttons, type);
        }

        // a modal box with the text, an icon for the type and the buttons; closing it answers No (or OK)
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information)
        {
            using (SWF.Form _Form = NewDialog(caption))
            {
                SWF.TableLayoutPanel _Table = new SWF.TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = SWF.DockStyle.Fill, Padding = new SWF.Padding(10) };
                System.Drawing.Icon _Icon = type == MessageBoxType.Question ? System.Drawing.SystemIcons.Question : System.Drawing.SystemIcons.Information;
                _Table.Controls.Add(new SWF.PictureBox { Image = _Icon.ToBitmap(), SizeMode = SWF.PictureBoxSizeMode.AutoSize, Margin = new SWF.Padding(0, 0, 10, 0) }, 0, 0);
                _Table.Controls.Add(new SWF.Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(420, 0) }, 1, 0);
                SWF.FlowLayoutPanel _Buttons = new SWF.FlowLayoutPanel { FlowDirection = SWF.FlowDirection.RightToLeft, AutoSize = true, Dock = SWF.DockStyle.Fill };
                if (buttons == MessageBoxButtons.YesNo)
                {
                    _Buttons.Controls.Add(NewButton("No", SWF.DialogResult.No));
                    _Form.AcceptButton = NewButton("Yes", SWF.DialogResult.Yes);
                    _Buttons.Controls.Add((SWF.Button)_Form.AcceptButton);
                    _Form.CancelButton = (SWF.Button)_Buttons.Controls[0];
                }
                else
                {
                    _Form.AcceptButton = _Form.CancelButton = NewButton("OK", SWF.DialogResult.OK);
                    _Buttons.Controls.Add((SWF.Button)_Form.AcceptButton);
                }
                _Table.Controls.Add(_Buttons, 0, 1);
                _Table.SetColumnSpan(_Buttons, 2);
                _Form.Controls.Add(_Table);
                SWF.Form _Owner = parent?.Native.FindForm();
                SWF.DialogResult _Result = Application.Modal(() => _Form.ShowDialog(_Owner != null && _Owner.Visible ? _Owner : null));
                return _Result == SWF.DialogResult.Yes ? DialogResult.Yes : buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Ok;
            }
        }

        internal static SWF.Form NewDialog(string caption)
        {
            return new SWF.Form { Text = caption, FormBorderStyle = SWF.FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, StartPosition = SWF.FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = SWF.AutoSizeMode.GrowAndShrink };
        }

        internal static SWF.Button NewButton(string text, SWF.DialogResult result)
        {
            return new SWF.Button { Text = text, DialogResult = result };
        }
    }

    public abstract class CommonDialog : Widget
    {
        public abstract DialogResult ShowDialog(Control parent);
    }

    public class AboutDialog : CommonDialog
    {
        public Image Logo { get; set; }
        public string ProgramDescription { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
        public Uri Website { get; set; }
        public string WebsiteLabel { get; set; }

        public override DialogResult ShowDialog(Control parent)
        {
            using (SWF.Form _Form = MessageBox.NewDialog(Title))
            {
                SWF.FlowLayoutPanel _Panel = new SWF.FlowLayoutPanel { FlowDirection = SWF.FlowDirection.TopDown, AutoSize = true, Dock = SWF.DockStyle.Fill, Padding = new SWF.Padding(10) };
                if (Logo?.NativeImage != null)
                {
                    _Panel.Controls.Add(new SWF.PictureBox { Image = Logo.NativeImage, SizeMode = SWF.PictureBoxSizeMode.AutoSize });
                }
                _Panel.Controls.Add(new SWF.Label { Text = Version, AutoSize = true });
                _Panel.Controls.Add(new SWF.Label { Text = ProgramDescription, AutoSize = true });
                if (Website != null)
                {
                    SWF.LinkLabel _Link = new SWF.LinkLabel { Text = WebsiteLabel ?? Website.AbsoluteUri, AutoSize = true };
                    // Mono cannot open a URL itself: on Unix xdg-open is started with it
                    _Link.LinkClicked += (_s, _e) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", Website.AbsoluteUri) : new ProcessStartInfo(Website.AbsoluteUri) { UseShellExecute = true });
                    _Panel.Controls.Add(_Link);
                }
                SWF.Button _OK = MessageBox.NewButton("OK", SWF.DialogResult.OK);
                _Panel.Controls.Add(_OK);
                _Form.AcceptButton = _Form.CancelButton = _OK;
                _Form.Controls.Add(_Panel);
                SWF.Form _Owner = parent?.Native.FindForm();
                return Application.Modal(() => _Form.ShowDialog(_Owner != null && _Owner.Visible ? _Owner : null)) == SWF.DialogResult.OK ? DialogResult.Ok : DialogResult.Cancel;
            }
        }
    }
}
