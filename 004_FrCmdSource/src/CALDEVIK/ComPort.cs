/*
 * Wraps one serial port for request-and-reply traffic. StartComPort configures and opens the port,
 * Write sends bytes, Read gathers a reply up to a line end, and StopComPort closes the port.
 * Failures go to a local log file and are not thrown. The static lastRes is shared by every
 * instance and holds either the last open error or the text most recently taken by the
 * DataReceived handler.
 */
using System;
using System.IO.Ports;
using System.IO; 
using System.Runtime.CompilerServices;
using System.Text; 

namespace FrCmdSource.CALDEVIK
{
    public class ComPort
    {
        private SerialPort sp = new SerialPort();

        public static string lastRes = "";
        /// <summary>
        /// Returns true only if Open succeeds. On failure, lastRes holds the reason and the same
        /// text is logged.
        /// </summary>
        public bool StartComPort(int ComPortNumber, int baudrate, int databits, Parity parity, StopBits stopbits)
        {
            bool result = false;
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.Parity = parity;
            sp.StopBits = stopbits;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            // This 200 ms limit bounds each sp.Read call in Read, so a silent device ends that
            // read with an exception instead of blocking it.
            sp.ReadTimeout = 200;
            sp.PortName = "COM" + ComPortNumber.ToString();
            // Unsubscribed first, so calling StartComPort again on one instance keeps one handler.
            sp.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            sp.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            try
            {
                sp.Open();
                result = true;
            }
            catch (System.Exception ex)
            {    
                lastRes = "Не удалось открыть порт, причина: " + ex.Message;
                log_easy(lastRes);
                result = false;
            }
            return result;
        }  

        public void StopComPort()
        {
            try
            {
                sp.Close();
            }
            catch (System.Exception ex)
            {
                log_easy("Сбой при закрытии порта: "+ ex.Message);
            }          

        }

        /// <summary>
        /// Errors are only logged, so a caller cannot tell a failed write from a successful one.
        /// </summary>
        public void Write(byte[] bytes)
        {
            try
            {
                sp.Write(bytes, 0, bytes.Length);
            }
            catch (System.Exception ex)
            {
                log_easy("Сбой при записи в порт: " + ex.Message);
            }
        }

        public int Read(byte[] bytes)
        {
            int count = 0, n;
            try
            {
                // Each read returns as soon as some bytes arrive or throws after 200 ms, so the
                // reply is read chunk by chunk up to its line end; the count read is returned.
                do
                {
                    // Example: with a 10-byte buffer, a first read of 4 bytes ending in '\n' gives
                    // count 4 and stops the loop. If a later read times out, the exception skips
                    // the count update, so the bytes counted so far are still returned.
                    n = sp.Read(bytes, count, bytes.Length - count);
                    count += n;
                } while (n > 0 && count < bytes.Length && bytes[count - 1] != '\n');
            }
            catch (System.Exception ex)
            {
                log_easy("Сбой при чтении из порта: " + ex.Message);
            }
            return count;
        }

        /// <summary>
        /// SerialPort raises this handler on a background thread. ReadExisting drains whatever is
        /// buffered, so any bytes taken here are no longer there for Read.
        /// </summary>
        static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            lastRes = ((SerialPort)sender).ReadExisting();
            log_easy("Получен ответ из порта: " + lastRes);
        }
        
        public static void log_easy(string info)
        {
            string sFilePath = "c:\\GALTEDOR\\Logs\\QRDisplayComPort.log";

            string sLogString;
            sLogString = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " <" + Environment.MachineName + "> " +
                         info;
            try
            {
                // OpenOrCreate plus the seek to the end appends to the file. FileShare.ReadWrite
                // lets other openers keep the file open at the same time.
                using (FileStream fs = File.Open(sFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    fs.Seek(0, SeekOrigin.End);
                    // Code page 1251 writes the Cyrillic messages as single bytes.
                    var bytes = Encoding.GetEncoding(1251).GetBytes(sLogString + Environment.NewLine);
                    fs.Write(bytes, 0, bytes.Length);
                }
            }
            catch (System.Exception)
            { }
        }
    }
}
