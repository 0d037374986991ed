// A stand-in for the customer QR display on a serial port, for running here (Linux, Mono).
// It opens a pseudo-terminal and links its device as <folder>/COM<n>: under Mono,
// SerialPort("COM<n>") opens that name relative to the current folder. Each command arrives as
// one line "command;n;data" (QrDispAdapter's frame); the display answers "OK" or "ERR: reason"
// and logs what it would show.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace QrDisplayStub
{
    public class QrDisplay : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, EINTR = 4;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string linkpath);

        private readonly string _link;
        private readonly TextWriter _log;
        private int _master = -1, _slave = -1;
        private Thread _thread;
        private volatile bool _running;

        /// <summary>What the screen shows now: "" is a blank screen, else the QR code's link.</summary>
        public string Shown { get; private set; } = "";

        public QrDisplay(int portNumber, string folder, TextWriter log)
        {
            _link = Path.Combine(folder, "COM" + portNumber);
            _log = log ?? TextWriter.Null;
        }

        public string PortPath => _link;

        public void Start()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("Не удалось создать псевдотерминал: errno " + Marshal.GetLastWin32Error());
            string device = Marshal.PtrToStringAnsi(ptsname(_master));
            // The display keeps the device open itself, so the master does not see a hang-up
            // each time the program closes the port.
            _slave = open(device, O_RDWR | O_NOCTTY);

            File.Delete(_link);
            if (symlink(device, _link) != 0)
                throw new IOException("Не удалось создать ссылку " + _link + " на " + device);

            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "QrDisplayStub" };
            _thread.Start();
            Log("Дисплей готов: " + _link + " -> " + device);
        }

        public void Stop()
        {
            _running = false;
            try { File.Delete(_link); } catch (Exception) { }
            if (_slave >= 0) close(_slave);
            if (_master >= 0) close(_master);
            _slave = _master = -1;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run()
        {
            var buffer = new byte[4096];
            var line = new StringBuilder();
            while (_running)
            {
                long n = (long)read(_master, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                {
                    if (!_running || Marshal.GetLastWin32Error() != EINTR)
                        Thread.Sleep(50);
                    continue;
                }
                foreach (char c in Encoding.UTF8.GetString(buffer, 0, (int)n))
                {
                    if (c == '\n')
                    {
                        string answer = Execute(line.ToString().TrimEnd('\r'));
                        byte[] bytes = Encoding.UTF8.GetBytes(answer + "\r\n");
                        write(_master, bytes, (IntPtr)bytes.Length);
                        line.Clear();
                    }
                    else
                    {
                        line.Append(c);
                    }
                }
            }
        }

        private string Execute(string frame)
        {
            string[] parts = frame.Split(new[] { ';' }, 3);
            string command = parts[0];
            string data = parts.Length > 2 ? parts[2] : "";
            switch (command)
            {
                case "qrpay":
                    if (data.Length == 0)
                        return Answer(frame, "ERR: пустая ссылка для QR-кода");
                    Shown = data;
                    Log("Показывает QR-код оплаты: " + data);
                    return Answer(frame, "OK");
                case "clear":
                    Shown = "";
                    Log("Экран очищен");
                    return Answer(frame, "OK");
                default:
                    return Answer(frame, "ERR: неизвестная команда " + command);
            }
        }

        private string Answer(string frame, string answer)
        {
            Log("<< " + frame + "  >> " + answer);
            return answer;
        }

        private void Log(string text)
        {
            lock (_log)
                _log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }
    }
}
