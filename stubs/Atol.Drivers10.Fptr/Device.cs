// A stand-in for an ATOL cash register driven by driver 10, for running here.
// The "device" keeps its memory in the journal file: every printed document is appended there,
// and on first use the shift state and the document numbers are read back from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Atol.Drivers10.Fptr
{
    /// <summary>
    /// One register per journal file: shift, fiscal document numbers, printing to the journal.
    /// </summary>
    internal class Device
    {
        public const string JournalVariable = "ATOL10_JOURNAL";
        public const string Separator = "==========================================";
        public const int Width = 42;
        const string DateFormat = "dd.MM.yyyy HH:mm:ss";

        static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();

        public readonly string JournalPath;
        public readonly string SerialNumber = "00106900000001";
        public int ShiftNumber;
        public bool ShiftOpened;
        public DateTime ShiftOpenedAt;
        public int LastDocNumber;
        public int LastReceiptNumber;
        public TimeSpan ClockOffset;
        /// <summary>ФД -> (ФП, дата и время)</summary>
        public readonly Dictionary<int, Tuple<string, DateTime>> Documents = new Dictionary<int, Tuple<string, DateTime>>();

        /// <summary>
        /// The journal path: the ATOL10_JOURNAL variable, or atol10-journal.txt beside the program.
        /// </summary>
        public static Device Current()
        {
            var path = Environment.GetEnvironmentVariable(JournalVariable);
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atol10-journal.txt");
            path = Path.GetFullPath(path);
            lock (devices)
            {
                if (!devices.TryGetValue(path, out var device))
                {
                    device = new Device(path);
                    devices[path] = device;
                }
                return device;
            }
        }

        Device(string path)
        {
            JournalPath = path;
            foreach (var block in ReadBlocks())
            {
                var head = block[0];
                if (head.StartsWith("КОПИЯ"))
                    continue;
                var trailer = block.LastOrDefault(l => l.StartsWith("ФД: "));
                if (trailer != null && ParseTrailer(trailer, out int fd, out string fp, out DateTime dt))
                {
                    Documents[fd] = Tuple.Create(fp, dt);
                    LastDocNumber = Math.Max(LastDocNumber, fd);
                    if (head.StartsWith("КАССОВЫЙ ЧЕК") || head.StartsWith("ЧЕК КОРРЕКЦИИ"))
                        LastReceiptNumber = fd;
                    if (head.StartsWith("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ"))
                    {
                        ShiftOpened = true;
                        ShiftOpenedAt = dt;
                        ShiftNumber = ShiftNumberIn(block);
                    }
                    if (head.StartsWith("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ"))
                    {
                        ShiftOpened = false;
                        ShiftNumber = ShiftNumberIn(block);
                    }
                }
            }
        }

        public DateTime Now => DateTime.Now + ClockOffset;

        /// <summary>0 - закрыта, 1 - открыта, 2 - истекла (больше 24 часов)</summary>
        public uint ShiftState => !ShiftOpened ? 0u : (Now - ShiftOpenedAt > TimeSpan.FromHours(24) ? 2u : 1u);

        static int ShiftNumberIn(List<string> block)
        {
            var line = block.FirstOrDefault(l => l.StartsWith("Смена № "));
            int.TryParse(line?.Substring(8).Trim(), out int n);
            return n;
        }

        static bool ParseTrailer(string line, out int fd, out string fp, out DateTime dt)
        {
            // "ФД: 12  ФП: 0123456789  14.12.2026 10:00:00"
            fd = 0; fp = ""; dt = DateTime.MinValue;
            var parts = line.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 3
                && int.TryParse(parts[0].Substring(4), out fd)
                && (fp = parts[1].Substring(4)).Length > 0
                && DateTime.TryParseExact(parts[2], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
        }

        /// <summary>Documents of the journal, each starting after a separator line.</summary>
        public List<List<string>> ReadBlocks()
        {
            var blocks = new List<List<string>>();
            if (!File.Exists(JournalPath))
                return blocks;
            List<string> cur = null;
            foreach (var line in File.ReadAllLines(JournalPath, Encoding.UTF8))
            {
                if (line == Separator)
                {
                    cur = new List<string>();
                    blocks.Add(cur);
                }
                else if (cur != null)
                {
                    cur.Add(line);
                }
            }
            return blocks.Where(b => b.Count > 0).ToList();
        }

        /// <summary>The block of fiscal document number fd, or null.</summary>
        public List<string> FindDocument(int fd)
        {
            return ReadBlocks().LastOrDefault(b => !b[0].StartsWith("КОПИЯ") && b.Any(l => l.StartsWith("ФД: " + fd + "  ")));
        }

        public void Print(IEnumerable<string> lines)
        {
            lock (devices)
            {
                File.AppendAllText(JournalPath, string.Join(Environment.NewLine, lines) + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Prints a fiscal document: it gets the next number, a fiscal sign and the device time.
        /// </summary>
        public int PrintFiscal(List<string> lines, bool isReceipt, out string fiscalSign, out DateTime time)
        {
            lock (devices)
            {
                var fd = ++LastDocNumber;
                time = Now;
                fiscalSign = FiscalSign(fd, time, lines);
                Documents[fd] = Tuple.Create(fiscalSign, time);
                if (isReceipt)
                    LastReceiptNumber = fd;
                var doc = new List<string> { Separator };
                doc.AddRange(lines);
                doc.Add($"ФД: {fd}  ФП: {fiscalSign}  {time.ToString(DateFormat, CultureInfo.InvariantCulture)}");
                Print(doc);
                return fd;
            }
        }

        /// <summary>A 10-digit sign computed from the serial number, the document and its time (FNV-1a).</summary>
        string FiscalSign(int fd, DateTime time, List<string> lines)
        {
            uint h = 2166136261;
            foreach (var ch in SerialNumber + fd + time.ToString("o") + string.Join("\n", lines))
            {
                h ^= ch;
                h *= 16777619;
            }
            return ((ulong)h * 2654435761UL % 10000000000UL).ToString("D10");
        }

        public static string Center(string text)
        {
            text = text ?? "";
            return text.Length >= Width ? text : new string(' ', (Width - text.Length) / 2) + text;
        }

        public static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
