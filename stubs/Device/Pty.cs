// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Pty: the instrument's serial port, a pseudo-terminal opened through libc (raw slave kept open, symlinked).
using System.Runtime.InteropServices;
using System.Text;

namespace Device;

sealed class Pty : IDisposable
{
    const string Libc = "libc.so.6";
    const int TCSANOW = 0, TCIFLUSH = 0, F_GETFL = 3, F_SETFL = 4, O_NONBLOCK = 0x800, EINTR = 4, EAGAIN = 11;
    const short POLLIN = 1, POLLOUT = 4;

    [StructLayout(LayoutKind.Sequential)] struct PollFd { public int fd; public short events, revents; }

    [DllImport(Libc, SetLastError = true, EntryPoint = "openpty")] static extern int openpty_c(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
    [DllImport("libutil.so.1", SetLastError = true, EntryPoint = "openpty")] static extern int openpty_u(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
    [DllImport(Libc, SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport(Libc, SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport(Libc)] static extern void cfmakeraw(byte[] termios);
    [DllImport(Libc)] static extern uint cfgetospeed(byte[] termios);
    [DllImport(Libc)] static extern int cfsetspeed(byte[] termios, uint speed);
    [DllImport(Libc, SetLastError = true)] static extern int tcflush(int fd, int queue);
    [DllImport(Libc, SetLastError = true)] static extern int ttyname_r(int fd, byte[] buf, nint len);
    [DllImport(Libc, SetLastError = true)] static extern int fcntl(int fd, int cmd, int arg);
    [DllImport(Libc, SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, nuint n, int timeout);
    [DllImport(Libc, SetLastError = true)] static extern nint read(int fd, byte[] buf, nint n);
    [DllImport(Libc, SetLastError = true)] static extern nint write(int fd, ref byte buf, nint n);
    [DllImport(Libc)] static extern int close(int fd);

    readonly int master, slave;
    public string SlavePath { get; }
    public string LinkPath { get; private set; }

    public Pty()
    {
        int rc;
        try { rc = openpty_c(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero); }
        catch (EntryPointNotFoundException) { rc = openpty_u(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero); }
        if (rc != 0) throw new IOException($"openpty failed (errno {Marshal.GetLastPInvokeError()})");
        var t = new byte[256];                       // struct termios, opaque (60 bytes on Linux)
        if (tcgetattr(slave, t) != 0) throw new IOException("tcgetattr failed");
        cfmakeraw(t);                                // no echo, no CR/LF translation, no signals
        if (tcsetattr(slave, TCSANOW, t) != 0) throw new IOException("tcsetattr failed");
        fcntl(master, F_SETFL, fcntl(master, F_GETFL, 0) | O_NONBLOCK);
        var name = new byte[256];
        if (ttyname_r(slave, name, name.Length) != 0) throw new IOException("ttyname_r failed");
        SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
    }

    /// <summary>Points <paramref name="path"/> at the slave (replacing an older symlink, never a real file).</summary>
    public void Link(string path)
    {
        path = Path.GetFullPath(path);
        var fi = new FileInfo(path);
        if (fi.LinkTarget != null) fi.Delete();
        else if (fi.Exists || Directory.Exists(path)) throw new IOException($"{path} exists and is not a symlink");
        File.CreateSymbolicLink(path, SlavePath);
        LinkPath = path;
    }

    /// <summary>True (once) when the Host has set the port to 134 baud, the Teensy's request to reboot into its bootloader.</summary>
    public bool TakeBootRequest()
    {
        const uint B134 = 4, B115200 = 0x1002;
        var t = new byte[256];
        if (tcgetattr(slave, t) != 0 || cfgetospeed(t) != B134) return false;
        cfsetspeed(t, B115200);
        return tcsetattr(slave, TCSANOW, t) == 0;
    }

    /// <summary>Waits up to <paramref name="timeoutMs"/> for bytes from the Host; 0 when none came.</summary>
    public int Read(byte[] buf, int timeoutMs)
    {
        var fds = new[] { new PollFd { fd = master, events = POLLIN } };
        if (poll(fds, 1, timeoutMs) <= 0) return 0;
        nint n = read(master, buf, buf.Length);
        if (n < 0) { int e = Marshal.GetLastPInvokeError(); if (e != EAGAIN && e != EINTR) Thread.Sleep(timeoutMs); return 0; }
        return (int)n;
    }

    /// <summary>Writes a reply; if the Host does not read for 2 s (port closed, buffer full) the rest is dropped.</summary>
    public void Write(byte[] data)
    {
        int off = 0;
        while (off < data.Length)
        {
            nint n = write(master, ref data[off], data.Length - off);
            if (n > 0) { off += (int)n; continue; }
            int e = Marshal.GetLastPInvokeError();
            if (n < 0 && e == EINTR) continue;
            var fds = new[] { new PollFd { fd = master, events = POLLOUT } };
            if (poll(fds, 1, 2000) <= 0)
            {
                tcflush(slave, TCIFLUSH);            // discard what the Host never read
                Console.WriteLine($"  ! Host not reading, {data.Length - off} bytes dropped");
                return;
            }
        }
    }

    public void Dispose()
    {
        if (LinkPath != null && new FileInfo(LinkPath).LinkTarget == SlavePath) File.Delete(LinkPath);
        LinkPath = null;
        close(slave); close(master);
    }
}
