/*
 * Runs fixed serial command sequences against a measuring device to detect it, identify it, set
 * its clock, write its manufacturer, start its EEPROM writer, start its bootloader and program its
 * firmware. Each public method opens the port, sends text commands through the shared CSerialCom
 * and checks the replies, then closes the port again on every path that opened it. Replies are
 * judged by CProtocol or split at '#' by the private Extract helpers, which fill a CDeviceIdentity
 * passed by reference. Bootloader checks and programming use CWTWM16Updater instead, addressed by
 * the number parsed from the port name.
 */
using System;
using System.Threading;
using WTWM16Updater;
using QUALARELLibDateTime;

namespace ValvaNia
{
    /// <summary>
    /// One instance owns one serial link, one protocol checker and one updater. Its methods share
    /// that state, so they must run one after another; an overlapping SendAndReceive is rejected
    /// with false by the serial layer.
    /// </summary>
    public class CConnection
    {
        /// <summary>
        /// Returns true only if the device answers the identify command with OK or a prompt. The
        /// port is opened just for this check and closed again before returning, whatever the
        /// outcome.
        /// </summary>
        public bool DEVDetect(string strPortName, uint uiBaudrate_Baud)
        {
            string strAnswerOutputOnly = "";
            bool bReturn = false;

            // OpenPort returns false while a baud rate is still recorded, so any port left open
            // from earlier is closed first.
            m_serCOM.ClosePort();
            Thread.Sleep(250);

            if (!m_serCOM.OpenPort(strPortName, uiBaudrate_Baud))
                return false;

            Thread.Sleep(250);

            // The success of this first M16ActiveEnd exchange does not affect the result; it only
            // decides whether to wait 2 s before identifying.
            if (m_serCOM.SendAndReceive(ref strAnswerOutputOnly, M16ActiveEnd))
            {
                if (m_prot.IsAnswerReadable(strAnswerOutputOnly))
                {
                    Thread.Sleep(2000);
                }
            }

            // The identify reply alone decides the result. The reply to the earlier exchange is
            // overwritten here.
            if (m_serCOM.SendAndReceive(ref strAnswerOutputOnly, cIdentifyOutputOnly))
            {
                if (m_prot.IsAnswerOK(strAnswerOutputOnly) == true || m_prot.IsAnswerPrompt(strAnswerOutputOnly))
                {
                    bReturn = true;
                    Thread.Sleep(1000);
                    // The reply to this closing M16ActiveEnd is not checked.
                    m_serCOM.SendAndReceive(ref strAnswerOutputOnly, M16ActiveEnd);
                    Thread.Sleep(1000);
                }
            }
            m_serCOM.ClosePort();
            Thread.Sleep(250);
            return bReturn;
        }

        /// <summary>
        /// Fills detectedDevice step by step: PCB number and type first, then type-specific
        /// details. The device must already carry its port name and baud rate. nErrCode reports the
        /// failing step: -21 open, -22 no identify reply, -23 reply neither OK nor prompt (raw
        /// reply in strErrMsg), -24 no PCB reply, -25 PCB number not recognised, -26 Photolab
        /// details, -27 other details. It stays 0 on success.
        /// </summary>
        public bool DEVIdentify(ref CDeviceIdentity detectedDevice, ref int nErrCode, ref string strErrMsg)
        {
            string strAnswer = "";

            // Both outputs are reset first, so a successful call leaves 0 and an empty message.
            nErrCode = 0;
            strErrMsg = "";

            if (!m_serCOM.OpenPort(detectedDevice.m_strConnectedViaPort, detectedDevice.m_uiBaudrate_Baud))
            {
                nErrCode = -21;
                return false;
            }
            Thread.Sleep(250);

            if (!m_serCOM.SendAndReceive(ref strAnswer, cIdentifyOutputOnly))
            {
                // When the identify exchange fails, M16ActiveEnd is still sent before closing. The
                // -23 path below closes without sending it.
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                nErrCode = -22;
                return false;
            }
            if (!m_prot.IsAnswerOK(strAnswer) && !m_prot.IsAnswerPrompt(strAnswer))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                strErrMsg = strAnswer;
                nErrCode = -23;
                return false;
            }
            Thread.Sleep(1000);
            if (!m_serCOM.SendAndReceive(ref strAnswer, cADJ_GetPCBType))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                nErrCode = -24;
                return false;
            }
            // ExtractPCBNumber sets m_devType and m_bIsM16C65, and the branch below depends on
            // that type.
            if (!ExtractPCBNumber(ref detectedDevice, strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                nErrCode = -25;
                return false;
            }

            // Every type other than DEV_PHOTOLAB goes to IdentifyPHotoFlex, including the
            // turbidity types set by ExtractPCBNumber.
            if (detectedDevice.m_devType == EDeviceType.DEV_PHOTOLAB)
            {
                // Photolab identifizieren
                if (!IdentifyPhotoLab(ref detectedDevice))
                {
                    m_serCOM.ClosePort();
                    Thread.Sleep(250);
                    nErrCode = -26;
                    return false;
                }
            }
            else
            {
                // Photoflex identifizieren
                if (!IdentifyPHotoFlex(ref detectedDevice))
                {
                    m_serCOM.ClosePort();
                    Thread.Sleep(250);
                    nErrCode = -27;
                    return false;
                }
            }
            m_serCOM.ClosePort();
            Thread.Sleep(250);
            return true;
        }

        /// <summary>
        /// Checks through the updater, not the serial link, whether the bootloader answers on that
        /// port. The updater is always deinitialised once Init has succeeded. A port name too short
        /// or not numeric after its first three characters gives false.
        /// </summary>
        public bool DEVIsBootloaderActive(string strCOMPort)
        {
            string strPort = "";
            int nPort = 0;

            try
            {
                // The first three characters are dropped and the rest parsed, so "COM7" gives 7
                // and "COM12" gives 12. A shorter string throws and is caught.
                strPort = strCOMPort.Substring(3);
                nPort = int.Parse(strPort);
            }
            catch (Exception ex)
            {
                ex.ToString();
                return false;
            }

            if (!m_updater.Init(nPort))
            {
                return false;
            }
            Thread.Sleep(250);

            if (!m_updater.IsBTLActive())
            {
                m_updater.Deinit();
                Thread.Sleep(250);
                return false;
            }
            Thread.Sleep(250);

            m_updater.Deinit();
            Thread.Sleep(250);

            return true;
        }

        /// <summary>
        /// Returns true whenever the CPU name could be read. bIsM16C65 is true only for an exact,
        /// case-sensitive match with CPU_M16C65. False means the port could not be parsed, opened
        /// or queried.
        /// </summary>
        public bool DEVGetBootloaderCPU(ref bool bIsM16C65, string strCOMPort)
        {
            string strPort = "";
            int nPort = 0;
            bIsM16C65 = false;

            try
            {
                strPort = strCOMPort.Substring(3);
                nPort = int.Parse(strPort);
            }
            catch (Exception ex)
            {
                ex.ToString();
                return false;
            }

            if (!m_updater.Init(nPort))
            {
                return false;
            }
            Thread.Sleep(250);

            string strCPUName = "";
            if (!m_updater.GetCPUName(ref strCPUName))
            {
                m_updater.Deinit();
                Thread.Sleep(250);
                return false;
            }
            Thread.Sleep(250);

            m_updater.Deinit();
            Thread.Sleep(250);

            // The comparison happens after Deinit, so the updater is already released whatever the
            // name is.
            if (strCPUName == CPU_M16C65)
            {
                bIsM16C65 = true;
            }
            return true;
        }

        /// <summary>
        /// Identifies the device first and then sends cStartInternalBTL. Only the success of that
        /// send is checked, not its reply. The 2 s wait before closing gives the device time after
        /// the command.
        /// </summary>
        public bool DEVStartBootloader(string strCOMPort, uint uiBaudrate_Baud)
        {
            string strAnswer = "";

            if (!m_serCOM.OpenPort(strCOMPort, uiBaudrate_Baud))
            {
                return false;
            }
            Thread.Sleep(250);


            if (!m_serCOM.SendAndReceive(ref strAnswer, cIdentifyOutputOnly))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            if (!m_prot.IsAnswerOK(strAnswer) && !m_prot.IsAnswerPrompt(strAnswer))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            Thread.Sleep(1000);

            if (!m_serCOM.SendAndReceive(ref strAnswer, cStartInternalBTL))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            Thread.Sleep(2000);

            m_serCOM.ClosePort();
            Thread.Sleep(250);

            return true;
        }

        /// <summary>
        /// If no bootloader answers, it is started over the serial link and then checked again
        /// through the updater. Programming then runs in a fixed order: Clear, ProgramDevice,
        /// MakeValid. Any failure deinitialises the updater and returns false. cbUpdProgress
        /// receives the updater's progress reports.
        /// </summary>
        public bool DEVProgram(string strCOMPort, uint uiBaudrate_Baud, string strProgFilePath, bool bDelay, delUpdateProgress cbUpdProgress)
        {
            string strPort = "";
            int nPort = 0;

            if (!DEVIsBootloaderActive(strCOMPort))
            {
                if (!DEVStartBootloader(strCOMPort, uiBaudrate_Baud))
                {
                    return false;
                }
            }

            // The port number is parsed here again because DEVIsBootloaderActive keeps its own
            // copy. A malformed name has already made that call return false, and then makes this
            // parse fail.
            try
            {
                strPort = strCOMPort.Substring(3);
                nPort = int.Parse(strPort);
            }
            catch (Exception ex)
            {
                ex.ToString();
                return false;
            }

            if (!m_updater.Init(nPort))
            {
                return false;
            }
            Thread.Sleep(250);

            // This second check also covers the case where DEVStartBootloader succeeded but the
            // bootloader still does not answer.
            if (!m_updater.IsBTLActive())
            {
                m_updater.Deinit();
                Thread.Sleep(250);
                return false;
            }

            if (!m_updater.Clear())
            {
                m_updater.Deinit();
                Thread.Sleep(250);
                return false;
            }

            // The caller's delegate is wrapped in the updater's own delegate type with the same
            // signature. Progress calls then reach cbUpdProgress unchanged.
            CWTWM16Updater.delUpdateProgress cbUpdProgrUpd = new CWTWM16Updater.delUpdateProgress(cbUpdProgress);

            if (!m_updater.ProgramDevice(strProgFilePath, bDelay, cbUpdProgrUpd))
            {
                m_updater.Deinit();
                Thread.Sleep(250);
                return false;
            }

            // MakeValid is called only after programming succeeded.
            if (!m_updater.MakeValid())
            {
                m_updater.Deinit();
                Thread.Sleep(250);
                return false;
            }
            m_updater.Deinit();
            Thread.Sleep(250);

            return true;
        }

        /// <summary>
        /// Sends cProgSN_PrgVers with a 240000 ms (four-minute) reply timeout. The reply counts as
        /// written only if it contains cGetEEPProgAndSN_OutputAddr, and one resend is made when it
        /// does not.
        /// </summary>
        public bool DEVStartEEPWriter(string strCOMPort, uint uiBaudrate_Baud)
        {
            string strAnswer = "";

            if (!m_serCOM.OpenPort(strCOMPort, uiBaudrate_Baud))
            {
                return false;
            }
            Thread.Sleep(250);

            if (!m_serCOM.SendAndReceive(ref strAnswer, cProgSN_PrgVers, 240000))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }

            // A first reply without the expected address leads to one resend after 250 ms. A
            // second such reply, or a failed resend, returns false.
            if (!IsEEPWritingOK(strAnswer))
            {
                Thread.Sleep(250);
                if (!m_serCOM.SendAndReceive(ref strAnswer, cProgSN_PrgVers, 240000))
                {
                    m_serCOM.ClosePort();
                    Thread.Sleep(250);
                    return false;
                }
                if (!IsEEPWritingOK(strAnswer))
                {
                    m_serCOM.ClosePort();
                    Thread.Sleep(250);
                    return false;
                }
            }

            m_serCOM.ClosePort();
            Thread.Sleep(250);

            return true;
        }

        /// <summary>
        /// Sets the device clock and reads back the software version. For Photoflex types it also
        /// reads the base program version. Both strings are cleared first, so they stay empty
        /// unless they are read.
        /// </summary>
        public bool DEVSetDateTime(ref string strSoftVersion, ref string strProgVersion, EDeviceType devType, string strCOMPort, uint uiBaudrate_Baud, DateTime setDateTime)
        {
            string strAnswer = "";

            strSoftVersion = "";
            strProgVersion = "";

            if (!m_serCOM.OpenPort(strCOMPort, uiBaudrate_Baud))
            {
                return false;
            }
            Thread.Sleep(250);

            if (!m_serCOM.SendAndReceive(ref strAnswer, cIdentifyOutputOnly))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            if (!m_prot.IsAnswerOK(strAnswer) && !m_prot.IsAnswerPrompt(strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            Thread.Sleep(1000);

            // SendSetDateTime picks the command format by devType, so devType must match the
            // connected device.
            if (!SendSetDateTime(devType, setDateTime))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }

            // After the clock is set, the software version is read with cGS_SoftVer and parsed by
            // ExtractSoftVers for the same devType.
            if (!m_serCOM.SendAndReceive(ref strAnswer, cGS_SoftVer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            if (!ExtractSoftVers(ref strSoftVersion, devType, strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            // The closing M16ActiveEnd must get an OK or a prompt, or the call fails even though
            // the clock was already set.
            if (!m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            if (!m_prot.IsAnswerOK(strAnswer) && !m_prot.IsAnswerPrompt(strAnswer))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            Thread.Sleep(1000);

            if (devType == EDeviceType.DEV_PHOTOFLEX || devType == EDeviceType.DEV_PHOTOFLEX_TURB)
            {
                // Basis Progammversion auslesen
                if (!m_serCOM.SendAndReceive(ref strAnswer, cGetBaseProgVersion))
                {
                    m_serCOM.ClosePort();
                    Thread.Sleep(250);
                    return false;
                }
                // The parse result is ignored. A reply without the address or a '.' leaves
                // strProgVersion empty while the method still returns true.
                ExtractProgVers(ref strProgVersion, strAnswer);
            }

            m_serCOM.ClosePort();
            Thread.Sleep(250);
            return true;
        }

        /// <summary>
        /// Enters the security level with cCommandSecurityLevel (one resend if the reply is not
        /// OK), writes the manufacturer digit, then leaves the security level. Once the level may
        /// be active, each failure path sends cCommandExitSecurityLevel before closing.
        /// </summary>
        public bool DEVSetManufacturer(string strCOMPort, uint uiBaudrate_Baud, EManufacturerType manType)
        {
            string strAnswer = "";
            // The digit appended below completes this command. The digits match those decoded by
            // ExtractManufacturerType: 0 MAN_QUALAREL, 1 MAN_CHEMETRICS, 2 MAN_YSI.
            string strSend = cAllowWriteEEPFromExtCreator;

            if (!m_serCOM.OpenPort(strCOMPort, uiBaudrate_Baud))
            {
                return false;
            }
            Thread.Sleep(250);

            // If this first exchange fails, the port is closed without sending
            // cCommandExitSecurityLevel.
            if (!m_serCOM.SendAndReceive(ref strAnswer, cCommandSecurityLevel))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            if (!m_prot.IsAnswerOK(strAnswer))
            {
                Thread.Sleep(250);
                if (!m_serCOM.SendAndReceive(ref strAnswer, cCommandSecurityLevel))
                {
                    m_serCOM.ClosePort();
                    Thread.Sleep(250);
                    return false;
                }
                if (!m_prot.IsAnswerOK(strAnswer))
                {
                    m_serCOM.SendAndReceive(ref strAnswer, cCommandExitSecurityLevel);
                    m_serCOM.ClosePort();
                    Thread.Sleep(250);
                    return false;
                }
            }
            Thread.Sleep(250);

            // Any other manufacturer value falls back to "0", the same digit as MAN_QUALAREL.
            switch (manType)
            {
                case EManufacturerType.MAN_QUALAREL:
                    strSend += "0";
                    break;
                case EManufacturerType.MAN_CHEMETRICS:
                    strSend += "1";
                    break;
                case EManufacturerType.MAN_YSI:
                    strSend += "2";
                    break;
                default:
                    strSend += "0";
                    break;
            }
            if (!m_serCOM.SendAndReceive(ref strAnswer, strSend))
            {
                m_serCOM.SendAndReceive(ref strAnswer, cCommandExitSecurityLevel);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            if (!m_prot.IsAnswerOK(strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, cCommandExitSecurityLevel);
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            // The exit must also be answered with OK, or the call returns false even though the
            // manufacturer was already written.
            if (!m_serCOM.SendAndReceive(ref strAnswer, cCommandExitSecurityLevel))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            if (!m_prot.IsAnswerOK(strAnswer))
            {
                m_serCOM.ClosePort();
                Thread.Sleep(250);
                return false;
            }
            Thread.Sleep(250);

            m_serCOM.ClosePort();
            Thread.Sleep(250);
            return true;
        }

        /// <summary>
        /// Queries type-refining measurements first, then name, serial number and software version.
        /// It ends the session with M16ActiveEnd, reads the base program version for Photoflex
        /// types, and reads the manufacturer depending on the software version. Failures before
        /// M16ActiveEnd send it before returning false. Later failures return without sending it,
        /// and the caller closes the port.
        /// </summary>
        private bool IdentifyPHotoFlex(ref CDeviceIdentity device)
        {
            string strAnswer = "";

            // Only DEV_PHOTOFLEX gets the turbidity query. ExtractTurbidity may change the type to
            // DEV_PHOTOFLEX_TURB.
            if (device.m_devType == EDeviceType.DEV_PHOTOFLEX)
            {
                // Photoflex mit Option Trübung
                if (!m_serCOM.SendAndReceive(ref strAnswer, cTUR_TurbidityMessage))
                {
                    m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                    return false;
                }
                if (!ExtractTurbidity(ref device, strAnswer))
                {
                    m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                    return false;
                }
            }
            // This check is separate from the one above, so a device just changed to
            // DEV_PHOTOFLEX_TURB gets the photometry query in the same call. The turbidity types
            // from ExtractPCBNumber skip both queries.
            if (device.m_devType == EDeviceType.DEV_PHOTOFLEX_TURB)
            {
                // Photoflex mit Option Trübung: Photometrie prüfen
                if (!m_serCOM.SendAndReceive(ref strAnswer, cPHOT_PhotometricMessage))
                {
                    m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                    return false;
                }
                if (!ExtractPhotometry(ref device, strAnswer))
                {
                    m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                    return false;
                }
            }

            if (!m_serCOM.SendAndReceive(ref strAnswer, cGN_GetDeviceNameMessage))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                return false;
            }
            if (!ExtractDevName(ref device, device.m_devType, strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                return false;
            }
            if (!m_serCOM.SendAndReceive(ref strAnswer, cSN_SetDeviceMessage))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                return false;
            }
            if (!ExtractSerNo(ref device, strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                return false;
            }
            if (!m_serCOM.SendAndReceive(ref strAnswer, cGS_SoftVer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                return false;
            }
            if (!ExtractSoftVers(ref device.m_strSoftVersion, device.m_devType, strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd);
                return false;
            }

            // Unlike the other sequences, this M16ActiveEnd must be answered with OK; a prompt is
            // not accepted here.
            if (!m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd))
            {
                return false;
            }
            if (!m_prot.IsAnswerOK(strAnswer))
            {
                return false;
            }
            // The 4 s pause separates ending the session from the following program version and
            // manufacturer queries.
            Thread.Sleep(4000);

            if (device.m_devType == EDeviceType.DEV_PHOTOFLEX || device.m_devType == EDeviceType.DEV_PHOTOFLEX_TURB)
            {
                // Basis Progammversion auslesen
                if (!m_serCOM.SendAndReceive(ref strAnswer, cGetBaseProgVersion))
                {
                    return false;
                }
                // The parse result is ignored, so m_strProgVersion is left as it was when the
                // reply cannot be parsed.
                ExtractProgVers(ref device, strAnswer);
            }

            // Only software versions above 180 are queried for the manufacturer; older ones are
            // assumed to be MAN_QUALAREL. SoftVersion is computed in CDeviceIdentity from
            // m_strSoftVersion.
            if (device.SoftVersion > 180)
            {
                // Hersteller einlesen
                if (!m_serCOM.SendAndReceive(ref strAnswer, cGetManufacturer))
                {
                    return false;
                }
                // ExtractManufacturerType sets MAN_UNKNOWN before parsing, and its result is
                // ignored. A bad reply leaves MAN_UNKNOWN and the method still returns true.
                ExtractManufacturerType(ref device, strAnswer);
            }
            else
            {
                device.m_manType = EManufacturerType.MAN_QUALAREL;
            }
            return true;
        }

        /// <summary>
        /// Each reply in this sequence must be a prompt rather than OK. Once cPHOTO_SetCal has been
        /// sent, a failure sends cPHOTO_CancelSetCal before returning. Serial number and program
        /// version are cleared and the manufacturer set to unknown, because this sequence does not
        /// read them.
        /// </summary>
        private bool IdentifyPhotoLab(ref CDeviceIdentity device)
        {
            string strAnswer = "";

            // The Photolab sequence begins with M16ActiveEnd and needs a prompt in reply before
            // the software query.
            if (!m_serCOM.SendAndReceive(ref strAnswer, M16ActiveEnd))
            {
                return false;
            }
            if (!m_prot.IsAnswerPrompt(strAnswer))
            {
                return false;
            }
            Thread.Sleep(1000);

            if (!m_serCOM.SendAndReceive(ref strAnswer, cPHOTO_GetSoftware))
            {
                return false;
            }
            // For DEV_PHOTOLAB, ExtractSoftVers reads the version from a fixed offset in the reply
            // instead of splitting at '#'.
            if (!ExtractSoftVers(ref device.m_strSoftVersion, device.m_devType, strAnswer))
            {
                return false;
            }

            if (!m_serCOM.SendAndReceive(ref strAnswer, cPHOTO_SetCal))
            {
                m_serCOM.SendAndReceive(ref strAnswer, cPHOTO_CancelSetCal);
                return false;
            }
            if (!m_prot.IsAnswerPrompt(strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, cPHOTO_CancelSetCal);
                return false;
            }
            if (!m_serCOM.SendAndReceive(ref strAnswer, cPHOTO_GetModellname))
            {
                m_serCOM.SendAndReceive(ref strAnswer, cPHOTO_CancelSetCal);
                return false;
            }
            if (!ExtractDevName(ref device, device.m_devType, strAnswer))
            {
                m_serCOM.SendAndReceive(ref strAnswer, cPHOTO_CancelSetCal);
                return false;
            }
            device.m_strSerNo = "";
            device.m_strProgVersion = "";
            device.m_manType = EManufacturerType.MAN_UNKNOWN;
            // The identity fields are already filled at this point, but the call still fails if
            // cPHOTO_CancelSetCal is not answered with a prompt.
            if (!m_serCOM.SendAndReceive(ref strAnswer, cPHOTO_CancelSetCal))
            {
                return false;
            }
            if (!m_prot.IsAnswerPrompt(strAnswer))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Photolab devices get a readable day.month.year,hour:minute:second command and must
        /// answer with a reply starting with "0". Other devices get cSetTime followed by the
        /// decimal value from CLibDateTime.CompressDateTime and must answer OK.
        /// </summary>
        private bool SendSetDateTime(EDeviceType devType, DateTime setDateTime)
        {
            string strAnswer = "";

            CLibDateTime setTime = new CLibDateTime();
            UInt64 secSince2000 = 0;
            string strTimeSend = cSetTime;

            if (devType == EDeviceType.DEV_PHOTOLAB)
            {
                string strTimeCal = "%!?SET_DATE_TIME {0:D2}.{1:D2}.{2:D2},{3:D2}:{4:D2}:{5:D2}";
                // Each field is padded to at least two digits, so day 5 becomes "05". The year is
                // sent as its offset from 2000.
                strTimeSend = string.Format(strTimeCal, setDateTime.Day, setDateTime.Month, setDateTime.Year - 2000, setDateTime.Hour, setDateTime.Minute, setDateTime.Second);
                if (!m_serCOM.SendAndReceive(ref strAnswer, strTimeSend))
                {
                    return false;
                }
                if (!strAnswer.StartsWith("0"))
                {
                    return false;
                }
            }
            else
            {
                secSince2000 = setTime.CompressDateTime(setDateTime);
                strTimeSend = strTimeSend + secSince2000.ToString();
                if (!m_serCOM.SendAndReceive(ref strAnswer, strTimeSend))
                {
                    return false;
                }
                if (!m_prot.IsAnswerOK(strAnswer))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Recognises the board by the text after the first '#' or, if no '#' is present, after the
        /// first 'B'. The text before it must contain cADJ_GetPCBType_Bootaddr. The first PCB
        /// number found anywhere in the trimmed value decides type and CPU flag. An unknown value
        /// or a malformed reply gives false and leaves the device unchanged.
        /// </summary>
        private bool ExtractPCBNumber(ref CDeviceIdentity device, string strAnswer)
        {
            string strPCBValue = "";
            string[] arrAnswer;

            // I.303#027290 or I.303B026614
            //Extract PCB-Number from Answer
            if (strAnswer.Contains("#"))
            {
                // "I.303#027290\r\n>" splits into "I.303" and "027290\r\n>", which trims to
                // "027290". The checks below then reach PCB_PhotoFlexPhot_NUMBER_M16C65, giving
                // DEV_PHOTOFLEX with m_bIsM16C65 true.
                arrAnswer = strAnswer.Split('#');
            }
            else
            {
                // "I.303B026614" splits into "I.303" and "026614", which matches
                // PCB_Photolab_NUMBER and gives DEV_PHOTOLAB. Further 'B's create more parts, but
                // only the second part is used.
                arrAnswer = strAnswer.Split('B');
            }
            if (arrAnswer.Length >= 2)
            {
                if (arrAnswer[0].Contains(cADJ_GetPCBType_Bootaddr))
                {
                    try
                    {
                        char[] arrTrim = { '\r', '\n', '>' };
                        strPCBValue = arrAnswer[1].Trim(arrTrim);
                        // The matches are substring tests made in this order, so the first
                        // constant contained in the value wins.
                        if (strPCBValue.Contains(PCB_PhotoFlexPhot_NUMBER))
                        {
                            device.m_bIsM16C65 = false;
                            device.m_strPCBNumber = strPCBValue;
                            device.m_devType = EDeviceType.DEV_PHOTOFLEX;
                        }
                        else if (strPCBValue.Contains(PCB_PhotoFlexTurbPhot_NUMBER))
                        {
                            device.m_bIsM16C65 = false;
                            device.m_strPCBNumber = strPCBValue;
                            device.m_devType = EDeviceType.DEV_TURB_430_T;
                        }
                        else if (strPCBValue.Contains(PCB_PhotoFlexPhot_NUMBER_M16C65))
                        {
                            device.m_bIsM16C65 = true;
                            device.m_strPCBNumber = strPCBValue;
                            device.m_devType = EDeviceType.DEV_PHOTOFLEX;
                        }
                        else if (strPCBValue.Contains(PCB_TurbIR_or_TurbPhotIR_NUMBER_M16C65))
                        {
                            device.m_bIsM16C65 = true;
                            device.m_strPCBNumber = strPCBValue;
                            device.m_devType = EDeviceType.DEV_TURB_430_T;
                        }
                        else if (strPCBValue.Contains(PCB_Photolab_NUMBER) || strPCBValue.Contains(PCB_PhotoPhot_NUMBER))
                        {
                            device.m_bIsM16C65 = true;
                            device.m_strPCBNumber = strPCBValue;
                            device.m_devType = EDeviceType.DEV_PHOTOLAB;
                        }
                        else if (strPCBValue.Contains(PCB_TurbIR_or_ConTurbIR_NUMBER_M16C65))
                        {
                            device.m_bIsM16C65 = true;
                            device.m_strPCBNumber = strPCBValue;
                            device.m_devType = EDeviceType.DEV_TURB_750_IR;
                        }
                        else if (strPCBValue.Contains(PCB_TurbPhot_or_ConturbPhot_NUMBER_M16C65))
                        {
                            device.m_bIsM16C65 = true;
                            device.m_strPCBNumber = strPCBValue;
                            device.m_devType = EDeviceType.DEV_TURB_750_T;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strMsg = ex.Message;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects a reply split at '#' whose first part contains cTUR_TurbidityMessageOutputAddr
        /// and whose second part has at least seven comma-separated fields. Only a DEV_PHOTOFLEX
        /// device is accepted; it is changed to DEV_PHOTOFLEX_TURB when the seventh field is
        /// anything but "32767".
        /// </summary>
        private bool ExtractTurbidity(ref CDeviceIdentity device, string strAnswer)
        {
            string strValue = "";
            string[] arrValues;
            string[] arrAnswer = strAnswer.Split('#');

            if (arrAnswer.Length >= 2)
            {
                if (arrAnswer[0].Contains(cTUR_TurbidityMessageOutputAddr))
                {
                    try
                    {
                        char[] arrTrim = { '\r', '\n', '>' };
                        strValue = arrAnswer[1].Trim(arrTrim);
                        arrValues = strValue.Split(',');
                        if (arrValues.Length >= 7)
                        {
                            if (device.m_devType == EDeviceType.DEV_PHOTOFLEX)
                            {
                                // With "I.211#1,2,3,4,5,6,120" the seventh field is "120", so the
                                // type changes. With "...,6,32767" it stays DEV_PHOTOFLEX and the
                                // method still returns true.
                                if (arrValues[6] != "32767")
                                {
                                    // Photoflex mit Option Trübung
                                    device.m_devType = EDeviceType.DEV_PHOTOFLEX_TURB;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strMsg = ex.Message;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has the same reply layout as ExtractTurbidity, and the two address constants hold the
        /// same text, so the device type check is what keeps the parsers apart. Only
        /// DEV_PHOTOFLEX_TURB is accepted; it changes to DEV_TURB_430_IR when the seventh field is
        /// exactly "32767".
        /// </summary>
        private bool ExtractPhotometry(ref CDeviceIdentity device, string strAnswer)
        {
            string strValue = "";
            string[] arrValues;
            string[] arrAnswer = strAnswer.Split('#');

            if (arrAnswer.Length >= 2)
            {
                if (arrAnswer[0].Contains(cPHOT_PhotometricMessageOutputAddr))
                {
                    try
                    {
                        char[] arrTrim = { '\r', '\n', '>' };
                        strValue = arrAnswer[1].Trim(arrTrim);
                        arrValues = strValue.Split(',');
                        if (arrValues.Length >= 7)
                        {
                            if (device.m_devType == EDeviceType.DEV_PHOTOFLEX_TURB)
                            {
                                if (arrValues[6] == "32767")
                                {
                                    device.m_devType = EDeviceType.DEV_TURB_430_IR;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strMsg = ex.Message;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Photolab replies are taken whole, trimmed of CR, LF and '&gt;' at both ends. Other
        /// devices need the '#' form with cGN_GetDeviceNameMessageOutputAddr before the '#'. An
        /// empty name is accepted.
        /// </summary>
        private bool ExtractDevName(ref CDeviceIdentity device, EDeviceType devType, string strAnswer)
        {
            string strDevName = "";

            if (devType == EDeviceType.DEV_PHOTOLAB)
            {
                //Extract Devicename from Answer
                try
                {
                    char[] arrTrim = { '\r', '\n', '>' };
                    strDevName = strAnswer.Trim(arrTrim);
                    device.m_strName = strDevName;
                }
                catch (Exception ex)
                {
                    string strMsg = ex.Message;
                    return false;
                }
            }
            else
            {
                string[] arrAnswer = strAnswer.Split('#');

                if (arrAnswer.Length >= 2)
                {
                    if (arrAnswer[0].Contains(cGN_GetDeviceNameMessageOutputAddr))
                    {
                        try
                        {
                            char[] arrTrim = { '\r', '\n', '>' };
                            strDevName = arrAnswer[1].Trim(arrTrim);
                            device.m_strName = strDevName;
                        }
                        catch (Exception ex)
                        {
                            string strMsg = ex.Message;
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the trimmed text after the first '#' as the serial number when the part before it
        /// contains cSN_SetDeviceMessageOutputAddr. An empty value is accepted.
        /// </summary>
        private bool ExtractSerNo(ref CDeviceIdentity device, string strAnswer)
        {
            string strSerNo = "";

            //Extract SerNo from Answer
            string[] arrAnswer = strAnswer.Split('#');

            if (arrAnswer.Length >= 2)
            {
                if (arrAnswer[0].Contains(cSN_SetDeviceMessageOutputAddr))
                {
                    try
                    {
                        char[] arrTrim = { '\r', '\n', '>' };
                        strSerNo = arrAnswer[1].Trim(arrTrim);
                        device.m_strSerNo = strSerNo;
                    }
                    catch (Exception ex)
                    {
                        string strMsg = ex.Message;
                        return false;
                    }
                }
                else
                    return false;
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// strSoftVersion is cleared first and set only when the extracted text contains a '.'. A
        /// reply without one fails even if it has the right address.
        /// </summary>
        private bool ExtractSoftVers(ref string strSoftVersion, EDeviceType devType, string strAnswer)
        {
            string strSoftVers = "";
            strSoftVersion = "";

            if (devType == EDeviceType.DEV_PHOTOLAB)
            {
                //Extract Softwareversion from Answer
                try
                {
                    char[] arrTrim = { '\r', '\n', '>' };
                    // The Photolab reply is read from character 18 onward. A reply shorter than 18
                    // characters throws and is caught, giving false.
                    strSoftVers = strAnswer.Substring(18);
                    strSoftVers = strSoftVers.Trim(arrTrim);
                    if (strSoftVers.Contains("."))
                    {
                        strSoftVersion = strSoftVers;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    string strMsg = ex.Message;
                    return false;
                }
            }
            else
            {
                string[] arrAnswer = strAnswer.Split('#');
                if (arrAnswer.Length >= 2)
                {
                    if (arrAnswer[0].Contains(cGS_SoftVerMessageOutputAddr))
                    {
                        try
                        {
                            char[] arrTrim = { '\r', '\n', '>' };
                            strSoftVers = arrAnswer[1].Trim(arrTrim);
                            if (strSoftVers.Contains("."))
                            {
                                strSoftVersion = strSoftVers;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            string strMsg = ex.Message;
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Parses the cGetBaseProgVersion reply into device.m_strProgVersion and needs a '.' in the
        /// value. On failure the field keeps its previous content.
        /// </summary>
        private bool ExtractProgVers(ref CDeviceIdentity device, string strAnswer)
        {
            string strProgVers = "";

            string[] arrAnswer = strAnswer.Split('#');
            if (arrAnswer.Length >= 2)
            {
                if (arrAnswer[0].Contains(cGetBaseProgVersionOutputAddr))
                {
                    try
                    {
                        char[] arrTrim = { '\r', '\n', '>' };
                        strProgVers = arrAnswer[1].Trim(arrTrim);
                        if (strProgVers.Contains("."))
                        {
                            device.m_strProgVersion = strProgVers;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strMsg = ex.Message;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works like the overload above but writes to a string that is cleared first, so a failed
        /// parse leaves it empty.
        /// </summary>
        private bool ExtractProgVers(ref string strProgVersion, string strAnswer)
        {
            string strProgVers = "";
            strProgVersion = "";

            string[] arrAnswer = strAnswer.Split('#');
            if (arrAnswer.Length >= 2)
            {
                if (arrAnswer[0].Contains(cGetBaseProgVersionOutputAddr))
                {
                    try
                    {
                        char[] arrTrim = { '\r', '\n', '>' };
                        strProgVers = arrAnswer[1].Trim(arrTrim);
                        if (strProgVers.Contains("."))
                        {
                            strProgVersion = strProgVers;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strMsg = ex.Message;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decodes the second comma-separated field after the '#'. For example, "I.593#1,2\r\n&gt;"
        /// trims to "1,2", and field "2" gives MAN_YSI. Any other digit or fewer than two fields
        /// returns false with m_manType left as MAN_UNKNOWN.
        /// </summary>
        private bool ExtractManufacturerType(ref CDeviceIdentity device, string strAnswer)
        {
            string strManType = "";
            // The reset here happens before parsing, so every failure path leaves MAN_UNKNOWN
            // rather than an earlier value.
            device.m_manType = EManufacturerType.MAN_UNKNOWN;

            string[] arrAnswer = strAnswer.Split('#');
            if (arrAnswer.Length >= 2)
            {
                if (arrAnswer[0].Contains(cGetManufacturerOutputAddr))
                {
                    try
                    {
                        char[] arrTrim = { '\r', '\n', '>' };
                        strManType = arrAnswer[1].Trim(arrTrim);
                        string[] arrManType = strManType.Split(',');
                        if (arrManType.Length >= 2)
                        {
                            if (arrManType[1] == "0")
                            {
                                device.m_manType = EManufacturerType.MAN_QUALAREL;
                            }
                            else if (arrManType[1] == "1")
                            {
                                device.m_manType = EManufacturerType.MAN_CHEMETRICS;
                            }
                            else if (arrManType[1] == "2")
                            {
                                device.m_manType = EManufacturerType.MAN_YSI;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strMsg = ex.Message;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes when cGetEEPProgAndSN_OutputAddr appears anywhere in the reply, not only before a
        /// '#'.
        /// </summary>
        private bool IsEEPWritingOK(string strAnswer)
        {
            if (!strAnswer.Contains(cGetEEPProgAndSN_OutputAddr))
            {
                return false;
            }
            return true;
        }

        //Commands
        private const string M16ActiveEnd = "A.1000";
        /// <summary>
        /// Commands are sent as written; constants named OutputAddr give the text a valid reply
        /// must contain before its '#'.
        /// </summary>
        private const string cIdentifyOutputOnly = "A.1001";
        private const string cStartInternalBTL = "A.1200";
        private const string cSetTime = "A.1600#";
        private const string cSN_SetDeviceMessage = "A.4102";
        private const string cSN_SetDeviceMessageOutputAddr = "I.302";
        private const string cADJ_GetPCBType = "A.4103";
        private const string cADJ_GetPCBType_Bootaddr = "I.303";
        private const string cGN_GetDeviceNameMessage = "A.4107";
        private const string cGN_GetDeviceNameMessageOutputAddr = "I.307";
        private const string cGS_SoftVer = "A.4131";
        private const string cGS_SoftVerMessageOutputAddr = "I.331";
        private const string cPHOT_PhotometricMessage = "A.6200";
        private const string cPHOT_PhotometricMessageOutputAddr = "I.211";
        private const string cTUR_TurbidityMessage = "A.6206";
        private const string cTUR_TurbidityMessageOutputAddr = "I.211";
        private const string cAllowWriteEEPFromExtCreator = "U.360#1,";
        private const string cCommandExitSecurityLevel = "U.400";
        private const string cCommandSecurityLevel = "U.401";
        private const string cProgSN_PrgVers = "U.402";
        private const string cGetEEPProgAndSN_OutputAddr = "I.920";
        private const string cGetBaseProgVersion = "U.551";
        private const string cGetBaseProgVersionOutputAddr = "I.651";
        private const string cGetManufacturer = "U.593";
        private const string cGetManufacturerOutputAddr = "I.593";
        /// <summary>
        /// These Photolab commands use their own plain-text form, and their replies are checked as
        /// prompts or parsed without a '#'.
        /// </summary>
        private const string cPHOTO_GetSoftware = "%!?GET_SOFTWARE";
        private const string cPHOTO_SetCal = "S";
        private const string cPHOTO_CancelSetCal = "CLOC";
        private const string cPHOTO_GetModellname = "MAID";
        private const string CPU_M16C65 = "M16C65";

        /// <summary>
        /// ExtractPCBNumber compares these numbers as substrings of the board value, in the order
        /// of its checks.
        /// </summary>
        private const string PCB_PhotoFlexPhot_NUMBER = "020887";
        private const string PCB_PhotoFlexTurbPhot_NUMBER = "022308";
        private const string PCB_PhotoFlexPhot_NUMBER_M16C65 = "027290";
        private const string PCB_TurbIR_or_TurbPhotIR_NUMBER_M16C65 = "027291";
        private const string PCB_Photolab_NUMBER = "026614";
        private const string PCB_PhotoPhot_NUMBER = "jajajajajajajaja";
        private const string PCB_TurbIR_or_ConTurbIR_NUMBER_M16C65 = "030909";
        private const string PCB_TurbPhot_or_ConturbPhot_NUMBER_M16C65 = "030910";

        /// <summary>
        /// Created once per CConnection and reused by every method; only one port can be open on
        /// m_serCOM at a time.
        /// </summary>
        private CSerialCom m_serCOM = new CSerialCom();
        private CProtocol m_prot = new CProtocol();
        private CWTWM16Updater m_updater = new CWTWM16Updater();
    }
}
