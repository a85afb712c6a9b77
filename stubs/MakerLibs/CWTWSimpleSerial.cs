// Stand-in for the maker's serial helper library, which can't be had; written from its callers.
// The link behind "COMn" is a TCP connection to the host:port that the environment variable COMn
// names (e.g. COM1=localhost:4001), as a serial-to-network bridge offers it. Baud rates are not
// used on such a link.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace QUALARELSimpleSerial
{
    public class CWTWSimpleSerial
    {
        private const int QUIET_GAP_MS = 100;
        private TcpClient m_client;

        public bool Init(int nPort, uint nBaudRate_Baud, uint nBaudTransport)
        {
            Close();
            string strTarget = Environment.GetEnvironmentVariable("COM" + nPort) ?? "";
            int nSep = strTarget.LastIndexOf(':');
            if (nSep < 1)
                return false;
            try
            {
                m_client = new TcpClient();
                m_client.NoDelay = true;
                m_client.Connect(strTarget.Substring(0, nSep), int.Parse(strTarget.Substring(nSep + 1)));
            }
            catch (Exception)
            {
                Close();
                return false;
            }
            return true;
        }

        public bool Write(string strData)
        {
            if (m_client == null)
                return false;
            byte[] data = new byte[strData.Length];
            for (int i = 0; i < strData.Length; i++)
                data[i] = (byte)strData[i];
            try
            {
                m_client.Client.Send(data);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Waits up to nTimeOut_ms for the first byte, then collects until the line stays quiet.
        /// </summary>
        public bool Read(List<byte> lbAnswer, uint nTimeOut_ms)
        {
            if (m_client == null)
                return false;
            byte[] buffer = new byte[1024];
            try
            {
                Socket socket = m_client.Client;
                if (!socket.Poll((int)Math.Min(nTimeOut_ms * 1000L, int.MaxValue), SelectMode.SelectRead))
                    return false;
                do
                {
                    int nRead = socket.Receive(buffer);
                    if (nRead <= 0)
                        break;
                    for (int i = 0; i < nRead; i++)
                        lbAnswer.Add(buffer[i]);
                } while (socket.Poll(QUIET_GAP_MS * 1000, SelectMode.SelectRead));
            }
            catch (Exception)
            {
                return false;
            }
            return lbAnswer.Count > 0;
        }

        public void Close()
        {
            if (m_client != null)
                m_client.Close();
            m_client = null;
        }
    }
}
