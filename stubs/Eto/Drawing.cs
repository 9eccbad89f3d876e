// Stand-in for Eto.Forms, namespace Eto.Drawing: sizes, points, padding and the icon, only the members TalvoLia's launcher calls.
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Eto.Drawing
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct Point
    {
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; set; }
        public int Y { get; set; }
    }

    public struct RectangleF
    {
        internal RectangleF(System.Drawing.Rectangle rectangle)
        {
            Width = rectangle.Width;
            Height = rectangle.Height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    public struct Padding
    {
        /// <summary>
        /// One value covers all four sides here, while real Eto's Padding keeps Left, Top, Right
        /// and Bottom separately.
        /// </summary>
        internal int All;

        public static implicit operator Padding(int all)
        {
            return new Padding { All = all };
        }
    }

    public class Image : Widget
    {
        internal System.Drawing.Image NativeImage;
    }

    public class Icon : Image
    {
        internal System.Drawing.Icon NativeIcon;

        // reads the icon from a manifest resource of the calling assembly unless one is given
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Icon FromResource(string resourceName, Assembly assembly = null)
        {
            Assembly _Assembly = assembly ?? Assembly.GetCallingAssembly();
            using (Stream _Stream = _Assembly.GetManifestResourceStream(resourceName))
            {
                if (_Stream == null)
                {
                    throw new FileNotFoundException(string.Format("Resource '{0}' not found in {1}", resourceName, _Assembly.GetName().Name));
                }
                System.Drawing.Icon _Icon = new System.Drawing.Icon(_Stream);
                return new Icon { NativeIcon = _Icon, NativeImage = _Icon.ToBitmap() };
            }
        }
    }
}
