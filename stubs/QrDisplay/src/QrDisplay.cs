// A stand-in for the customer QR display on a serial port, for running here (Linux, Mono).
// It opens a pseudo-terminal and links its device as <folder>/COM<n>: under Mono,
// SerialPort("COM<n>") opens that name relative to the current folder. Each command arrives as
// one line "command;n;data" (QrDispAdapter's frame); the display answers "OK" or "ERR: reason"
// and logs what it would show: the payment link's QR code for qrpay, a blank screen for clear,
// the screen of that name for any other command. With AnswerPause set, each answer comes in two
// pieces, its first byte and then the rest after that pause, as a slow display sends it.
//
// Mono 6.8 can't open a pseudo-terminal as a serial port on Linux 5.13 and later: SerialPort.Open
// sets DTR with TIOCMGET, which a pseudo-terminal refuses with ENOTTY, and Mono takes only EINVAL
// as "pseudo-terminal". UseWithMonoSerialPort maps Mono's set_signal to a harmless libc call in
// this process; another process gets the same through MONO_CONFIG (see Program).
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

        /// <summary>What the screen shows now: "" is a blank screen, else the QR code's link or the screen's name.</summary>
        public string Shown { get; private set; } = "";

        /// <summary>Milliseconds between an answer's first byte and the rest (0: the answer in one piece).</summary>
        public int AnswerPause { get; set; }

        public QrDisplay(int portNumber, string folder, TextWriter log)
        {
            _link = Path.Combine(folder, "COM" + portNumber);
            _log = log ?? TextWriter.Null;
        }

        [DllImport("__Internal")]
        private static extern void mono_dllmap_insert(IntPtr image, string dll, string func, string targetDll, string targetFunc);

        /// <summary>
        /// Lets Mono's SerialPort in this process open the pseudo-terminal (see the note at the top).
        /// </summary>
        public static void UseWithMonoSerialPort()
        {
            if (Type.GetType("Mono.Runtime") != null)
                mono_dllmap_insert(IntPtr.Zero, "MonoPosixHelper", "set_signal", "libMonoPosixHelper.so", "getpid");
        }

        /// <summary>
        /// The same for another process: a copy of Mono's config with that mapping, for MONO_CONFIG.
        /// </summary>
        public static void WriteMonoConfig(string path)
        {
            const string helperMap = "<dllmap dll=\"MonoPosixHelper\" target=";
            string config = File.ReadAllText("/etc/mono/config");
            int at = config.IndexOf(helperMap, StringComparison.Ordinal);
            if (at < 0)
                throw new IOException("В /etc/mono/config нет строки " + helperMap);
            // Listed before Mono's own MonoPosixHelper line, so that line still names the library.
            File.WriteAllText(path, config.Insert(at, "<dllmap dll=\"MonoPosixHelper\" os=\"!windows\"><dllentry name=\"set_signal\" target=\"getpid\"/></dllmap>\n\t"));
        }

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

            UseWithMonoSerialPort();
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
                        if (AnswerPause > 0)
                        {
                            write(_master, bytes, (IntPtr)1);
                            Thread.Sleep(AnswerPause);
                            bytes = Encoding.UTF8.GetBytes(answer.Substring(1) + "\r\n");
                        }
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
                case "":
                    return Answer(frame, "ERR: пустая команда");
                default:
                    Shown = command;
                    Log("Показывает экран: " + command);
                    return Answer(frame, "OK");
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
