using System.Runtime.InteropServices;

namespace ZenriVel.PlayerLib.Tests;

/// <summary>
/// A pseudo-terminal pair in raw mode, so a test can play a serial device: the code under test opens
/// <see cref="SlavePath"/> as its serial port, the test reads and writes the other (leader) side.
/// Bytes pass unchanged both ways. While nothing holds the slave side open, reads return nothing.
/// </summary>
internal sealed class PseudoTerminal : IDisposable
{
    private const int ORdWr = 0x2, ONoCtty = 0x100, TcsaNow = 0;
    private const short PollIn = 0x1;
    private readonly int master;

    public PseudoTerminal()
    {
        master = posix_openpt(ORdWr | ONoCtty);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        {
            throw new IOException($"posix_openpt failed: errno {Marshal.GetLastPInvokeError()}");
        }
        var name = new byte[128];
        if (ptsname_r(master, name, (nuint)name.Length) != 0)
        {
            throw new IOException($"ptsname_r failed: errno {Marshal.GetLastPInvokeError()}");
        }
        SlavePath = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        // Raw mode on both sides: no echo, no line editing, no CR/LF translation.
        MakeRaw(master);
        var slave = open(SlavePath, ORdWr | ONoCtty);
        MakeRaw(slave);
        close(slave);
    }

    /// <summary>The device path to open as a serial port, e.g. /dev/pts/5.</summary>
    public string SlavePath { get; }

    /// <summary>The number at the end of <see cref="SlavePath"/> (what ComPortId.PortNumber gives).</summary>
    public int PortNumber => int.Parse(SlavePath[(SlavePath.LastIndexOf('/') + 1)..]);

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for bytes and returns those that arrived (empty when none).
    /// </summary>
    public byte[] Read(TimeSpan timeout) => ReadUntil(got => got.Count > 0, timeout);

    /// <summary>
    /// Collects bytes until <paramref name="done"/> holds for all collected so far or the timeout passes,
    /// and returns them.
    /// </summary>
    public byte[] ReadUntil(Func<List<byte>, bool> done, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        var got = new List<byte>();
        var buffer = new byte[4096];
        while (!done(got))
        {
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0)
            {
                break;
            }
            var fds = new PollFd { Fd = master, Events = PollIn };
            if (poll(ref fds, 1, Math.Min(left, 20)) > 0)
            {
                var n = read(master, buffer, buffer.Length);
                if (n > 0)
                {
                    got.AddRange(buffer.AsSpan(0, (int)n));
                    continue;
                }
                // The slave side is closed (hang-up): nothing to read until it opens again.
                Thread.Sleep(10);
            }
        }
        return got.ToArray();
    }

    /// <summary>Reads until the bytes of <paramref name="hex"/> arrive or the time is up; true when they did.</summary>
    public bool Arrives(string hex, int milliseconds = 5000)
    {
        var expected = Convert.FromHexString(hex);
        var got = ReadUntil(g => CollectionsMarshal.AsSpan(g).IndexOf(expected) >= 0, TimeSpan.FromMilliseconds(milliseconds));
        return got.AsSpan().IndexOf(expected) >= 0;
    }

    /// <summary>Writes <paramref name="data"/> as the device would send it.</summary>
    public void Write(params byte[] data)
    {
        if (write(master, data, data.Length) != data.Length)
        {
            throw new IOException($"write failed: errno {Marshal.GetLastPInvokeError()}");
        }
    }

    public void Dispose() => close(master);

    private static void MakeRaw(int fd)
    {
        // struct termios is opaque here; 256 bytes covers it on every libc.
        var termios = new byte[256];
        if (fd < 0 || tcgetattr(fd, termios) != 0)
        {
            throw new IOException($"tcgetattr failed: errno {Marshal.GetLastPInvokeError()}");
        }
        cfmakeraw(termios);
        tcsetattr(fd, TcsaNow, termios);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short REvents;
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, nuint len);
    [DllImport("libc", SetLastError = true)] private static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint nfds, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
}
