// Stand-in for the maker's M16 bootloader updater library, which can't be had; written from its
// callers. It speaks a plain line protocol of this project's own to the bootloader of the
// stand-in instrument (stubs/DeviceStandIn): BTL?, CPU?, CLEAR, REC <S-record>, VALID.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using QUALARELSimpleSerial;

namespace WTWM16Updater
{
    public class CWTWM16Updater
    {
        public delegate void delUpdateProgress(int nProgr_Pc);

        private const uint ANSWER_TIMEOUT_MS = 3000;
        private CWTWSimpleSerial m_link = new CWTWSimpleSerial();

        public bool Init(int nPort)
        {
            return m_link.Init(nPort, 0, 0);
        }

        public void Deinit()
        {
            m_link.Close();
        }

        public bool IsBTLActive()
        {
            return Ask("BTL?") == "ACTIVE";
        }

        public bool GetCPUName(ref string strCPUName)
        {
            string strAnswer = Ask("CPU?");
            if (strAnswer == null || !strAnswer.StartsWith("CPU "))
                return false;
            strCPUName = strAnswer.Substring(4);
            return true;
        }

        public bool Clear()
        {
            return Ask("CLEAR") == "OK";
        }

        public bool MakeValid()
        {
            return Ask("VALID") == "OK";
        }

        /// <summary>
        /// Sends the Motorola S-records of the file one by one, after checking every checksum.
        /// </summary>
        public bool ProgramDevice(string strFilePath, bool bDelay, delUpdateProgress cb)
        {
            List<string> records = new List<string>();
            try
            {
                foreach (string strLine in File.ReadAllLines(strFilePath))
                {
                    if (strLine.Trim() != "")
                        records.Add(strLine.Trim());
                }
            }
            catch (Exception)
            {
                return false;
            }
            if (records.Count == 0 || !records.TrueForAll(IsRecordValid))
                return false;
            for (int i = 0; i < records.Count; i++)
            {
                if (Ask("REC " + records[i]) != "OK")
                    return false;
                if (cb != null)
                    cb((i + 1) * 100 / records.Count);
                if (bDelay)
                    Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// "S", a type digit, then hex pairs: count, address, data and a checksum that makes the
        /// byte sum from the count on end in 0xFF.
        /// </summary>
        private static bool IsRecordValid(string strRecord)
        {
            if (strRecord.Length < 4 || strRecord[0] != 'S' || strRecord.Length % 2 != 0)
                return false;
            int nSum = 0;
            try
            {
                for (int i = 2; i < strRecord.Length; i += 2)
                    nSum += Convert.ToInt32(strRecord.Substring(i, 2), 16);
                if (Convert.ToInt32(strRecord.Substring(2, 2), 16) != strRecord.Length / 2 - 2)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            return (nSum & 0xFF) == 0xFF;
        }

        private string Ask(string strCommand)
        {
            List<byte> lbAnswer = new List<byte>();
            if (!m_link.Write(strCommand + "\r\n") || !m_link.Read(lbAnswer, ANSWER_TIMEOUT_MS))
                return null;
            StringBuilder sb = new StringBuilder();
            foreach (byte x in lbAnswer)
                sb.Append((char)x);
            return sb.ToString().Trim();
        }
    }
}
