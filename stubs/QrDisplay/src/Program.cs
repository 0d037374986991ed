// A stand-in for the customer QR display on a serial port, for running here.
// Usage: mono bin/QrDisplayStub.exe <port number> [folder]
// It links <folder>/COM<port number> (default: the current folder, where the program that opens
// the port runs) to its pseudo-terminal and logs what it shows until Enter or Ctrl+C. It also
// writes mono-pty.config beside itself: start the program that opens the port under Mono with
// MONO_CONFIG=<that file> (see QrDisplay).
using System;
using System.IO;
using System.Threading;

namespace QrDisplayStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.WriteLine("Usage: mono QrDisplayStub.exe <port number> [folder]");
                return 2;
            }
            string folder = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
            var display = new QrDisplay(port, folder, Console.Out);
            display.Start();
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mono-pty.config");
            QrDisplay.WriteMonoConfig(config);
            Console.WriteLine("Программу, открывающую порт, запускайте с MONO_CONFIG=" + config);
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            new Thread(() => { if (Console.ReadLine() != null) done.Set(); }) { IsBackground = true }.Start();
            done.WaitOne();
            display.Stop();
            return 0;
        }
    }
}
