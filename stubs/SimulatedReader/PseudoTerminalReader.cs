// Stand-in for a USB RFID reader on a serial port, which this machine does not have: a Linux pseudo-terminal whose
// slave end the program opens as its serial port, with this class answering on the master end as a reader would.
using System.Runtime.InteropServices;
using System.Text;

namespace SimulatedReader;

/// <summary>
/// Answers "[I]" with the reader's name and version and every other command with "OK"; once it has received "[S]",
/// sends each tag presented to it. A silent one answers nothing, like a serial device that is not a reader.
/// </summary>
public sealed class PseudoTerminalReader : IDisposable
{
    private const int ReadWrite = 0x2;
    private const int NoControllingTerminal = 0x100;
    private const short PollIn = 0x1;

    private readonly int _master;
    private readonly bool _answers;
    private readonly List<string> _commands = [];
    private readonly Thread _readThread;
    private volatile bool _disposed;
    private bool _scanning;

    private PseudoTerminalReader(bool answers, string version)
    {
        _answers = answers;
        Version = version;
        _master = posix_openpt(ReadWrite | NoControllingTerminal);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
        {
            throw new IOException($"No pseudo-terminal: error {Marshal.GetLastPInvokeError()}");
        }

        byte[] name = new byte[256];
        if (ptsname_r(_master, name, name.Length) != 0)
        {
            throw new IOException($"No pseudo-terminal name: error {Marshal.GetLastPInvokeError()}");
        }

        PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        _readThread = new Thread(ReadCommands) { IsBackground = true };
        _readThread.Start();
    }

    public static PseudoTerminalReader Reader(string version = "V2.1") => new(true, version);

    public static PseudoTerminalReader Silent() => new(false, string.Empty);

    /// <summary>
    /// The path that the program opens as the serial port.
    /// </summary>
    public string PortName { get; }

    public string Version { get; }

    /// <summary>
    /// The command lines received so far, in order.
    /// </summary>
    public IReadOnlyList<string> Commands
    {
        get
        {
            lock (_commands)
            {
                return _commands.ToList();
            }
        }
    }

    /// <summary>
    /// Sends the tag as the reader would on a scan, if scanning has been started with "[S]".
    /// </summary>
    public void PresentTag(string tagId)
    {
        lock (_commands)
        {
            if (_scanning)
            {
                Send(tagId + "\r\n");
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _readThread.Join();
        close(_master);
    }

    /// <summary>
    /// A read fails while no one holds the slave end open (before the program opens it, and between two opens): the
    /// loop then waits and reads again.
    /// </summary>
    private void ReadCommands()
    {
        byte[] buffer = new byte[1024];
        StringBuilder line = new();
        while (!_disposed)
        {
            PollFd[] pollFds = [new PollFd { Fd = _master, Events = PollIn }];
            if (poll(pollFds, 1, 100) <= 0)
            {
                continue;
            }

            nint count = read(_master, buffer, buffer.Length);
            if (count <= 0)
            {
                Thread.Sleep(50);
                continue;
            }

            foreach (char c in Encoding.ASCII.GetString(buffer, 0, (int)count))
            {
                if (c is '\n' or '\r')
                {
                    if (line.Length > 0)
                    {
                        Receive(line.ToString());
                        line.Clear();
                    }
                }
                else
                {
                    line.Append(c);
                }
            }
        }
    }

    private void Receive(string command)
    {
        lock (_commands)
        {
            _commands.Add(command);
            if (!_answers)
            {
                return;
            }

            if (command == "[S]")
            {
                _scanning = true;
            }

            Send(command == "[I]" ? $"RFID Inc\r\n{Version}\r\n" : "OK\r\n");
        }
    }

    private void Send(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        write(_master, bytes, bytes.Length);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int ptsname_r(int fd, byte[] buffer, nint length);

    [DllImport("libc", SetLastError = true)]
    private static extern int poll([In, Out] PollFd[] fds, nuint count, int timeout);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buffer, nint count);

    [DllImport("libc")]
    private static extern int close(int fd);
}
