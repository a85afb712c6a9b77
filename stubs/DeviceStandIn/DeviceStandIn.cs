// A stand-in instrument (a device is not rebuilt): it listens on a loopback TCP port in place of
// the serial line, answers the commands that ValvaNia.CConnection sends in the form that its
// Extract... methods read, and, in bootloader mode, the line protocol of the updater stand-in
// (stubs/MakerLibs/CWTWM16Updater.cs). Its state is kept while the port is closed and opened again.
// Start: mono DeviceStandIn.exe PORT KIND [bootloader]
//   KIND: photoflex, photoflex-turb, turb430ir, photolab, turb750, photoflex-old
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class CDeviceStandIn
    {
        public string m_strKind;
        public bool m_bBootloader;
        public string m_strPCBNumber = "027290";
        public string m_strCPU = "M16C65";
        public string m_strName = "pHotoFlex STD";
        public string m_strSerNo = "12500001";
        public string m_strSoftVersion = "2.10";
        public string m_strProgVersion = "1.02";
        public string m_strManIndex = "0";
        public string m_strTurbidity = "32767";
        public string m_strPhotometry = "512";
        public string m_strTimeSet = "";
        private string m_strImageVersion;
        private TcpListener m_listener;

        public CDeviceStandIn(string strKind, bool bBootloader)
        {
            m_strKind = strKind;
            m_bBootloader = bBootloader;
            switch (strKind)
            {
                case "photoflex": break;
                case "photoflex-turb": m_strTurbidity = "120"; m_strName = "pHotoFlex Turb"; break;
                case "turb430ir": m_strTurbidity = "120"; m_strPhotometry = "32767"; m_strName = "Turb 430 IR"; break;
                case "photolab": m_strPCBNumber = "026614"; m_strName = "PhotoLab S12"; break;
                case "turb750": m_strPCBNumber = "030909"; m_strName = "Turb 750 IR"; break;
                case "photoflex-old": m_strPCBNumber = "020887"; m_strCPU = "M16C62"; m_strSerNo = "10000001"; break;
                default: throw new ArgumentException("unknown kind " + strKind);
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: DeviceStandIn.exe PORT photoflex|photoflex-turb|turb430ir|photolab|turb750|photoflex-old [bootloader]");
                return;
            }
            CDeviceStandIn device = new CDeviceStandIn(args[1], args.Length > 2 && args[2] == "bootloader");
            Console.WriteLine("{0} listening on 127.0.0.1:{1}", args[1], device.Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and serves one connection at a time in the
        /// background. Returns the port.
        /// </summary>
        public int Start(int nPort)
        {
            m_listener = new TcpListener(IPAddress.Loopback, nPort);
            m_listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        private void Serve()
        {
            Encoding latin1 = Encoding.GetEncoding(28591);
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    using (client)
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream, latin1))
                    {
                        string strLine;
                        while ((strLine = reader.ReadLine()) != null)
                        {
                            string strAnswer = Answer(strLine.Trim());
                            Console.WriteLine("{0} -> {1}", strLine.Trim(), strAnswer.Replace("\r\n", " ").Trim());
                            byte[] data = latin1.GetBytes(strAnswer);
                            stream.Write(data, 0, data.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // the other side went away; wait for the next connection
                }
            }
        }

        /// <summary>
        /// Answers one command; normal answers end with the prompt, "?" means unknown.
        /// </summary>
        public string Answer(string strCommand)
        {
            lock (this)
            {
                if (m_bBootloader)
                    return AnswerBootloader(strCommand) + "\r\n";
                string strData = AnswerNormal(strCommand);
                return strData == null ? "?\r\n" : strData + "\r\n>";
            }
        }

        private string AnswerNormal(string strCommand)
        {
            bool bPhotoLab = m_strKind == "photolab";
            string strValues = "I.211#0,0,0,0,0,0,";
            switch (strCommand)
            {
                case "A.1000": case "A.1001": case "U.400": case "U.401": return "!";
                case "A.1200": m_bBootloader = true; return "!";
                case "A.4102": return "I.302#" + m_strSerNo;
                case "A.4103": return (bPhotoLab ? "I.303B" : "I.303#") + m_strPCBNumber;
                case "A.4107": return "I.307#" + m_strName;
                case "A.4131": return bPhotoLab ? "SOFTWARE VERSION: " + m_strSoftVersion : "I.331#" + m_strSoftVersion;
                case "A.6200": return strValues + m_strPhotometry;
                case "A.6206": return strValues + m_strTurbidity;
                case "U.402": m_strProgVersion = m_strSoftVersion; return "I.920#" + m_strProgVersion;
                case "U.551": return "I.651#" + m_strProgVersion;
                case "U.593": return "I.593#0," + m_strManIndex;
            }
            if (strCommand.StartsWith("A.1600#"))
            {
                m_strTimeSet = strCommand.Substring(7);
                return "!";
            }
            if (strCommand.StartsWith("U.360#1,"))
            {
                m_strManIndex = strCommand.Substring(8);
                return "!";
            }
            if (!bPhotoLab)
                return null;
            switch (strCommand)
            {
                case "%!?GET_SOFTWARE": return "SOFTWARE VERSION: " + m_strSoftVersion;
                case "S": case "CLOC": return "";
                case "MAID": return m_strName;
            }
            if (strCommand.StartsWith("%!?SET_DATE_TIME "))
            {
                m_strTimeSet = strCommand.Substring(17);
                return "0";
            }
            return null;
        }

        private string AnswerBootloader(string strCommand)
        {
            switch (strCommand)
            {
                case "BTL?": return "ACTIVE";
                case "CPU?": return "CPU " + m_strCPU;
                case "CLEAR": m_strImageVersion = null; return "OK";
                case "VALID":
                    // leaves the bootloader and runs the image written
                    if (m_strImageVersion != null)
                        m_strSoftVersion = m_strImageVersion;
                    m_bBootloader = false;
                    return "OK";
            }
            if (strCommand.StartsWith("REC "))
                return TakeRecord(strCommand.Substring(4)) ? "OK" : "ERR";
            return "?";
        }

        /// <summary>
        /// Checks the record's checksum; the S2 record at 0x0C0000 holds the image's version as
        /// ASCII ending in 00.
        /// </summary>
        private bool TakeRecord(string strRecord)
        {
            try
            {
                byte[] data = new byte[(strRecord.Length - 2) / 2];
                int nSum = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = Convert.ToByte(strRecord.Substring(2 + 2 * i, 2), 16);
                    nSum += data[i];
                }
                if (strRecord[0] != 'S' || data[0] != data.Length - 1 || (nSum & 0xFF) != 0xFF)
                    return false;
                if (strRecord.StartsWith("S2140C0000"))
                {
                    int nEnd = Array.IndexOf(data, (byte)0, 4);
                    m_strImageVersion = Encoding.ASCII.GetString(data, 4, (nEnd < 0 ? data.Length - 1 : nEnd) - 4);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
