/*
 * Wraps a CWTWSimpleSerial port opened by a "COMn" name. Each SendAndReceive writes one line and
 * waits for one reply. m_nBaudRate_Baud being non-zero marks the port as open, and m_bBusy turns
 * away a second exchange while one is running. Reply bytes are turned into characters one by one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QUALARELSimpleSerial;

namespace ValvaNia
{
    public class CSerialCom
    {
        private const uint BAUD_ON_TRANSPORT_LAYER = 38400;
        private const uint MAX_SERIAL_WAIT_ANSWER_TO_MS = 6000;
        private const int RECEIVE_BUFFER_SIZE = 1024;

        public CSerialCom()
        {
        }

        /// <summary>
        /// The finalizer closes the port if the object is collected without ClosePort.
        /// </summary>
        ~CSerialCom()
        {
            ClosePort();
        }

        //
        // Summary:
        //     Open Port
        //
        // Parameters:
        //   strPortName :
        //     Name of COM Port e.g. COM1 ... COM20
        //   nBaudRate_Baud :
        //     Baudrate in Baud
        //
        // Returns:
        //     False if failed else True
        public bool OpenPort(string strPortName, uint nBaudRate_Baud)
        {
            string strValue = "";
            int nPortNumber = 0;

            // A non-zero baud rate means a port is still open, and it must be closed before
            // opening again.
            if (m_nBaudRate_Baud != 0)
            {
                return false;
            }
            try
            {
                // "COM3" yields 3. A malformed name throws and is caught, giving false.
                strValue = strPortName.Substring(3);
                nPortNumber = int.Parse(strValue);
                if (!m_qualarelSimpleSerial.Init(nPortNumber, nBaudRate_Baud, BAUD_ON_TRANSPORT_LAYER))
                {
                    return false;
                }
                m_bBusy = false;
            }
            catch (Exception ex)
            {
                ex.ToString();
                return false;
            }

            // The name and baud rate are recorded only after Init succeeded, so a failed open
            // leaves the object closed.
            this.m_strPortName = strPortName;
            this.m_nBaudRate_Baud = nBaudRate_Baud;
            return true;
        }

        //
        // Summary:
        //     Close Port
        //
        // Returns:
        //     False if failed else True
        public bool ClosePort()
        {
            // Resets every field, so OpenPort is accepted again afterwards.
            m_qualarelSimpleSerial.Close();
            m_bBusy = false;
            m_strPortName = "";
            m_nBaudRate_Baud = 0;
            return true;
        }

        public bool SendAndReceive(ref string strAnswer, string strSendMsg)
        {
            List<byte> lbAnswer = new List<byte>();
            StringBuilder sb = new StringBuilder();
            if (!SendAndReceive(lbAnswer, strSendMsg, MAX_SERIAL_WAIT_ANSWER_TO_MS))
            {
                return false;
            }
            // Each byte becomes the character with the same code. Multi-byte encodings are not
            // decoded.
            foreach (byte x in lbAnswer)
            {
                sb.Append((char)x);
            }
            strAnswer = sb.ToString();
            return true;
        }

        public bool SendAndReceive(ref string strAnswer, string strSendMsg, UInt32 dwTimeOut_ms)
        {
            List<byte> lbAnswer = new List<byte>();
            StringBuilder sb = new StringBuilder();
            if (!SendAndReceive(lbAnswer, strSendMsg, dwTimeOut_ms))
            {
                return false;
            }
            foreach (byte x in lbAnswer)
            {
                sb.Append((char)x);
            }
            strAnswer = sb.ToString();
            return true;
        }

        //
        // Summary:
        //     Send Message with configured Timeout and Receiving Answer
        //
        // Parameters:
        //   lbAnswer:
        //     Returned Answer on Message
        //   strSendMsg :
        //     Message to send. Carryage return will be added.
        //   dwTimeOut_ms :
        //     Timout to wait for answer
        //
        // Returns:
        //     False if failed else True
        public bool SendAndReceive(List<byte> lbAnswer, string strSendMsg, UInt32 dwTimeOut_ms)
        {
            // A call while another exchange is in progress returns false at once without writing.
            if (m_bBusy)
                return false;
            m_bBusy = true;

            // CR LF is appended, so callers pass the bare command.
            strSendMsg += "\r\n";

            if (!m_qualarelSimpleSerial.Write(strSendMsg))
            {
                m_bBusy = false;
                return false;
            }

            lbAnswer.Capacity = RECEIVE_BUFFER_SIZE;
            if (!m_qualarelSimpleSerial.Read(lbAnswer, dwTimeOut_ms))
            {
                m_bBusy = false;
                return false;
            }

            m_bBusy = false;
            return true;
        }

        /// <summary>
        /// Set only during an exchange, and cleared on each exit path of SendAndReceive and by
        /// OpenPort and ClosePort.
        /// </summary>
        bool m_bBusy;
        uint m_nBaudRate_Baud;
        QUALARELSimpleSerial.CWTWSimpleSerial m_qualarelSimpleSerial = new CWTWSimpleSerial();
        string m_strPortName = "";
    }
}
