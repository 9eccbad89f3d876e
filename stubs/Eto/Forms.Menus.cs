// Stand-in for Eto.Forms, namespace Eto.Forms: commands and the menu bar on System.Windows.Forms, only the members TalvoLia's launcher calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    /// <summary>
    /// Only None, Q and Control exist here, each given its System.Windows.Forms.Keys value so that
    /// the cast in ButtonMenuItem keeps the shortcut; Eto's Keys covers the whole keyboard and its
    /// modifiers.
    /// </summary>
    [Flags]
    public enum Keys
    {
        None = 0,
        Q = (int)SWF.Keys.Q,
        Control = (int)SWF.Keys.Control,
    }

    /// <summary>
    /// Eto's Command also carries Enabled, ToolBarText, ToolTip and Image; only menu text,
    /// shortcut, parameter and the Executed event exist here.
    /// </summary>
    public class Command
    {
        public string MenuText { get; set; }
        public Keys Shortcut { get; set; }
        public object CommandParameter { get; set; }

        public event EventHandler<EventArgs> Executed;

        public void Execute()
        {
            Executed?.Invoke(this, EventArgs.Empty);
        }

        public static implicit operator MenuItem(Command command)
        {
            return new ButtonMenuItem(command);
        }
    }

    public class MenuItem : Widget
    {
        internal readonly SWF.ToolStripMenuItem Native = new SWF.ToolStripMenuItem();
        internal int Order;

        internal MenuItem()
        {
        }

        public string Text
        {
            get { return Native.Text; }
            set { Native.Text = value; }
        }

        public bool Enabled
        {
            get { return Native.Enabled; }
            set { Native.Enabled = value; }
        }
    }

    public class ButtonMenuItem : MenuItem
    {
        public ButtonMenuItem()
        {
            Items = new MenuItemCollection(Native.DropDownItems);
        }

        internal ButtonMenuItem(Command command) : this()
        {
            Text = command.MenuText;
            if (command.Shortcut != Keys.None)
            {
                Native.ShortcutKeys = (SWF.Keys)command.Shortcut;
            }
            Native.Click += (_s, _e) => command.Execute();
        }

        public MenuItemCollection Items { get; }
    }

    // kept sorted by order (stable); mirrored into a native item list when it has one
    public class MenuItemCollection : Collection<MenuItem>
    {
        readonly SWF.ToolStripItemCollection _Native;
        internal Action Changed;

        internal MenuItemCollection(SWF.ToolStripItemCollection native)
        {
            _Native = native;
        }

        public MenuItem Add(Command command, int order = 0)
        {
            MenuItem _Item = command;
            _Item.Order = order;
            Add(_Item);
            return _Item;
        }

        public void AddRange(IEnumerable<MenuItem> items)
        {
            foreach (MenuItem _Item in items)
            {
                Add(_Item);
            }
        }

        public void AddRange(IEnumerable<Command> commands, int order = 0)
        {
            foreach (Command _Command in commands)
            {
                Add(_Command, order);
            }
        }

        protected override void InsertItem(int index, MenuItem item)
        {
            int _Index = index < Count ? index : this.Count(_I => _I.Order <= item.Order);
            base.InsertItem(_Index, item);
            _Native?.Insert(_Index, item.Native);
            Changed?.Invoke();
        }
    }

    public class Menu : Widget
    {
    }

    // Eto's layout: File = application items, separator, quit; Help = help items, separator, about
    public class MenuBar : Menu
    {
        internal readonly SWF.MenuStrip Native = new SWF.MenuStrip();
        readonly ButtonMenuItem _File = new ButtonMenuItem { Text = "&File" };
        readonly ButtonMenuItem _Help = new ButtonMenuItem { Text = "&Help" };
        MenuItem _QuitItem, _AboutItem;

        public MenuBar()
        {
            ApplicationItems = new MenuItemCollection(null) { Changed = Build };
            HelpItems = new MenuItemCollection(null) { Changed = Build };
        }

        /// <summary>
        /// Eto's MenuBar also has an Items collection for further top-level menus; this stub builds
        /// only the File and Help menus, from ApplicationItems, HelpItems, QuitItem and AboutItem.
        /// </summary>
        public MenuItemCollection ApplicationItems { get; }
        public MenuItemCollection HelpItems { get; }

        public MenuItem QuitItem
        {
            get { return _QuitItem; }
            set { _QuitItem = value; Build(); }
        }

        public MenuItem AboutItem
        {
            get { return _AboutItem; }
            set { _AboutItem = value; Build(); }
        }

        void Build()
        {
            Fill(_File, ApplicationItems, _QuitItem);
            Fill(_Help, HelpItems, _AboutItem);
            Native.Items.Clear();
            foreach (ButtonMenuItem _Menu in new[] { _File, _Help }.Where(_M => _M.Native.DropDownItems.Count > 0))
            {
                Native.Items.Add(_Menu.Native);
            }
        }

        static void Fill(ButtonMenuItem menu, MenuItemCollection items, MenuItem last)
        {
            menu.Native.DropDownItems.Clear();
            menu.Native.DropDownItems.AddRange(items.Select(_I => (SWF.ToolStripItem)_I.Native).ToArray());
            if (last != null)
            {
                if (items.Count > 0)
                {
                    menu.Native.DropDownItems.Add(new SWF.ToolStripSeparator());
                }
                menu.Native.DropDownItems.Add(last.Native);
            }
        }
    }
}
