// Stand-in for Eto.Forms, namespace Eto: Widget, Platform and Style, only the members TalvoLia's launcher calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eto
{
    public class Widget
    {
        public interface IHandler { }

        // the platform object behind the widget (a web view's browser control); styles match on it
        internal object Handler;
        string _Style;

        public Platform Platform { get { return Platform.Current ?? (Platform.Current = new Platform()); } }

        public string Style
        {
            get { return _Style; }
            set { _Style = value; global::Eto.Style.Apply(this); }
        }
    }

    public class Platform
    {
        internal static Platform Current;

        public virtual bool IsMac { get { return false; } }

        // the platform's handler for a widget type, or null when it has none
        protected internal virtual Widget.IHandler CreateHandler(Type widgetType)
        {
            return null;
        }
    }

    public delegate void StyleHandler<THandler>(THandler handler) where THandler : Widget.IHandler;

    public static class Style
    {
        static readonly List<KeyValuePair<string, Action<Widget>>> _Styles = new List<KeyValuePair<string, Action<Widget>>>();

        public static void Add<THandler>(string style, StyleHandler<THandler> styleHandler) where THandler : class, Widget.IHandler
        {
            _Styles.Add(new KeyValuePair<string, Action<Widget>>(style, _Widget =>
            {
                THandler _Handler = _Widget.Handler as THandler;
                if (_Handler != null)
                {
                    styleHandler(_Handler);
                }
            }));
        }

        internal static void Apply(Widget widget)
        {
            string[] _Names = (widget.Style ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (KeyValuePair<string, Action<Widget>> _Style in _Styles.Where(_S => _Names.Contains(_S.Key)))
            {
                _Style.Value(widget);
            }
        }
    }
}
