using System.IO.Ports;
using System.Text;

namespace FrCmdSource.CALDEVIK
{
    /// <summary>
    /// QR-дисплей покупателя на COM-порту. Каждая команда уходит дисплею через ComPort одной
    /// строкой "команда;n;данные"; дисплей отвечает строкой "OK" или "ERR: причина".
    /// Ответ дисплея, как и ошибка порта, остаётся в ComPort.lastRes.
    /// </summary>
    public class QrDispAdapter
    {
        private ComPort _port = new ComPort();

        public bool InitPort(int portNumber)
        {
            return _port.StartComPort(portNumber, 115200, 8, Parity.None, StopBits.One);
        }

        public bool CmdDispatcher(string command, string data, int n)
        {
            ComPort.lastRes = "";
            _port.Write(Encoding.UTF8.GetBytes(command + ";" + n + ";" + data + "\r\n"));

            byte[] answer = new byte[256];
            int count = _port.Read(answer);
            string text = Encoding.UTF8.GetString(answer, 0, count).TrimEnd('\0', '\r', '\n');
            if (text.Length > 0)
                ComPort.lastRes = text;
            else if (ComPort.lastRes.Length == 0)
                ComPort.lastRes = "Дисплей не ответил на команду " + command;

            return ComPort.lastRes.StartsWith("OK");
        }

        public void Close()
        {
            _port.StopComPort();
        }
    }
}
