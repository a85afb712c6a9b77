/*
 * Tests an answer string for fixed marker substrings to tell success, readable answers and a
 * prompt apart.
 */
using System;

using QUALARELSimpleSerial;

namespace ValvaNia
{
    public class CProtocol
    {
        private const string m_MarkerOK = "!";
        private const string m_MarkerErr = "?";
        private const string m_MarkerInvalid = "INVALID";
        private const string m_Prompt = ">";

        public CProtocol() {
            // nothing to do
        }

        public bool IsAnswerOK(string strAnswerStream) {
            bool bOK = false;
            // Substring search: an answer holding both success and error markers still counts as
            // OK; a null answer throws.
            if (strAnswerStream.Contains(m_MarkerOK)) {
                bOK = true;

            }
            return bOK;
        }

        public bool IsAnswerReadable(string strAnswerStream) {
            bool bOK = false;
            // Any of success, error or invalid makes the answer readable; a lone prompt does not.
            if (strAnswerStream.Contains(m_MarkerOK) ||
                strAnswerStream.Contains(m_MarkerErr) ||
                strAnswerStream.Contains(m_MarkerInvalid)
                ) {
                bOK = true;

            }
            return bOK;
        }

        public bool IsAnswerPrompt(string strAnswerStream) {
            bool bOK = false;
            // Checked independently of the answer markers.
            if (strAnswerStream.Contains(m_Prompt)) {
                bOK = true;

            }
            return bOK;
        }
    }       
}
