/*
 * Finds firmware image files next to the executable, reads version text out of them, and runs the
 * device update through Program.g_com2Dev. The device type and a hardware flag pick the image
 * files. The same selection rules appear in both GetProgFileVersion and PerformSoftwareUpdate, so
 * the two must be changed together. GetFileVersion finds the identifier record in an image, cuts
 * out its data field and passes the hex digits to HexString2Ascii. GetManufacturerFromPackage
 * reads ProgDevice.ini through CIni, and most exceptions are caught and turned into a false
 * result.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ValvaNia;

namespace Update_II
{
class CUpdate
{
    #region CUpdate - const
    private const string m_strVersionIdentifier         = "S2140C0000"; // S2 record type + Length 0x14 + Address 0x0C0000
    private const string m_strProgFileNamePhotoLab      = "Photo_S6_S12.mot";
    private const string m_strProgFileNamepHotoFlex     = "pHotoFlex.mot";
    private const string m_strProgFileNameTurb750       = "Turb750.mot";
    private const string m_strProgFileNamepHotoFlexP    = "pHotoFlex_P.mot";
    private const string m_strProgFileNamepHotoFlexT    = "pHotoFlex_T.mot";
    private const string m_strProgFileNamepHotoFlexEEP  = "pHotoFlexEEP.mot";
    private const string m_strProgFileNameTurb750EEP    = "Turb750EEP.mot";
    private const string m_strProgFileNamepHotoFlexEEPPT = "pHotoFlexEEP_PT.mot";
    #endregion

    #region CUpdate - public functions
    /// <summary>
    /// Fills the version strings for the given device type. strVersionPrograms is only filled for
    /// DEV_PHOTOFLEX and DEV_PHOTOFLEX_TURB and stays empty for all other types. An unlisted device
    /// type, a missing file or a failed parse returns false, possibly after strVersionSoftware was
    /// already set.
    /// </summary>
    public bool GetProgFileVersion(ref string strVersionSoftware, ref string strVersionPrograms, bool bHWNew, EDeviceType devType)
    {
        string strPath = "";
        string strFileName = "";
        #region Initialize
        strVersionSoftware = "";
        strVersionPrograms = "";
        try
        {
            // All image files are looked up in the executable's directory. The trailing backslash
            // lets the file names be appended directly; an exception here returns false with both
            // strings empty.
            strPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\";
        }
        catch (Exception ex)
        {
            string strException = ex.Message;
            return false;
        }
        #endregion
        #region Get Software Version
        if (devType == EDeviceType.DEV_PHOTOFLEX)
        {
            strFileName = strPath + m_strProgFileNamepHotoFlex;
            // With bHWNew false, both images switch to the variants for the other hardware: the _P
            // software image and the _PT EEPROM image.
            if (!bHWNew) strFileName = strPath + m_strProgFileNamepHotoFlexP;
            if (!GetFileVersion(ref strVersionSoftware, strFileName, m_strVersionIdentifier)) // Software Version
                return false;
            strFileName = strPath + m_strProgFileNamepHotoFlexEEP;
            if (!bHWNew) strFileName = strPath + m_strProgFileNamepHotoFlexEEPPT;
            if (!GetFileVersion(ref strVersionPrograms, strFileName, m_strVersionIdentifier)) // Programms Version
                return false;
            return true;
        }
        if (devType == EDeviceType.DEV_PHOTOFLEX_TURB)
        {
            strFileName = strPath + m_strProgFileNamepHotoFlex;
            // Works like DEV_PHOTOFLEX, except that bHWNew false selects the _T software image;
            // the EEPROM image choice is the same.
            if (!bHWNew) strFileName = strPath + m_strProgFileNamepHotoFlexT;
            if (!GetFileVersion(ref strVersionSoftware, strFileName, m_strVersionIdentifier)) // Software Version
                return false;
            strFileName = strPath + m_strProgFileNamepHotoFlexEEP;
            if (!bHWNew) strFileName = strPath + m_strProgFileNamepHotoFlexEEPPT;
            if (!GetFileVersion(ref strVersionPrograms, strFileName, m_strVersionIdentifier)) // Programms Version
                return false;
            return true;
        }
        // The two 430 types read only the software version, from the same images as
        // DEV_PHOTOFLEX_TURB.
        if (devType == EDeviceType.DEV_TURB_430_IR)
        {
            strFileName = strPath + m_strProgFileNamepHotoFlex;
            if (!bHWNew) strFileName = strPath + m_strProgFileNamepHotoFlexT;
            if (!GetFileVersion(ref strVersionSoftware, strFileName, m_strVersionIdentifier)) // Software Version
                return false;
            return true;
        }
        if (devType == EDeviceType.DEV_TURB_430_T)
        {
            strFileName = strPath + m_strProgFileNamepHotoFlex;
            if (!bHWNew) strFileName = strPath + m_strProgFileNamepHotoFlexT;
            if (!GetFileVersion(ref strVersionSoftware, strFileName, m_strVersionIdentifier)) // Software Version
                return false;
            return true;
        }
        // Both 750 variants share one image and ignore bHWNew.
        if ((devType == EDeviceType.DEV_TURB_750_IR) || (devType == EDeviceType.DEV_TURB_750_T))
        {
            strFileName = strPath + m_strProgFileNameTurb750;
            if (!GetFileVersion(ref strVersionSoftware, strFileName, m_strVersionIdentifier)) // Software Version
                return false;
            return true;
        }
        if (devType == EDeviceType.DEV_PHOTOLAB)
        {
            strFileName = strPath + m_strProgFileNamePhotoLab;
            if (!GetFileVersion(ref strVersionSoftware, strFileName, m_strVersionIdentifier)) // Software Version
                return false;
            return true;
        }
        // Device types without a branch end here with both strings still empty.
        return false;
        #endregion
    }

    /// <summary>
    /// Turns the software version text "major.minor" into major*100+minor. For example, "1.05"
    /// splits into "1" and "05" and gives 1*100+5 = 105. bIsM16C65 is passed on as the bHWNew flag
    /// of the string overload.
    /// </summary>
    public bool GetProgFileVersion(ref int nVersionSoftware, bool bIsM16C65, EDeviceType devType)
    {
        string strVersionSoftware = "";
        string strVersionPrograms = "";
        #region GetProgFileVersion
        nVersionSoftware = 0;
        if (!GetProgFileVersion(ref strVersionSoftware, ref strVersionPrograms, bIsM16C65, devType))
            return false;
        string[] strVersion;
        char [] charSeperator = {'.'};
        strVersion = strVersionSoftware.Split(charSeperator);
        // Text with no dot, or with more than one dot, leaves nVersionSoftware at 0 but still
        // returns true.
        if (strVersion.GetLength(0) == 2)
        {
            nVersionSoftware = Int32.Parse(strVersion[0]);
            nVersionSoftware = nVersionSoftware * 100;
            nVersionSoftware = nVersionSoftware + Int32.Parse(strVersion[1]);
        }
        return true;
        #endregion
    }
    
    /// <summary>
    /// "0", "1" and "2" in [Common] Manufacturer map to the three manufacturers. Any other value
    /// keeps MAN_UNKNOWN and still returns true. A missing ProgDevice.ini makes CIni throw, and
    /// the method returns false.
    /// </summary>
    public bool GetManufacturerFromPackage(ref EManufacturerType manType)
    {
        string strPath = "";
        string strMfctr = "";
        manType = EManufacturerType.MAN_UNKNOWN;
        #region GetManufacturerFromPackage
        try
        {
            // ProgDevice.ini is expected next to the executable. The entry name is matched with
            // case sensitivity, while CIni matches the caption without regard to case.
            strPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\";
            CIni iniPackages = new CIni(strPath + "ProgDevice.ini");
            strMfctr = iniPackages.getValue("Common", "Manufacturer", true);
            // A missing entry comes back from getValue as "". That matches none of the three
            // values, so the result stays MAN_UNKNOWN.
            if (strMfctr == "0")
                manType = EManufacturerType.MAN_QUALAREL;
            else if (strMfctr == "1")
                manType = EManufacturerType.MAN_CHEMETRICS;
            else if (strMfctr == "2")
                manType = EManufacturerType.MAN_YSI;
        }
        catch (Exception ex)
        {
            string strException = ex.Message;
            return false;
        }
        return true;
        #endregion
    }

    /// <summary>
    /// Programs the device in a fixed order and stops at the first step that fails, so steps before
    /// that one have already been applied. With bBootloader, bComplete false runs only the first
    /// programming step and bComplete true runs only the remaining steps. Without bBootloader, all
    /// steps run in one call. manType is sent only when bIntern is true.
    /// </summary>
    public bool PerformSoftwareUpdate(bool bIntern, EDeviceType devType, EManufacturerType manType, bool bIsM16C65, 
                                      bool bBootloader, bool bComplete)
    {
        string strPath = "";
        // Update EEPROM Writer
        string strFileNameEEPROM = "";
        // Update Software
        string strFileNameSoftware = "";

        #region Initialize
        try
        {
            strPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\";
        }
        catch (Exception ex)
        {
            string strException = ex.Message;
            return false;
        }
        #endregion
        // DEV_PHOTOLAB has a single image and no EEPROM writer step. DEVProgram is called with
        // true here and with false for all other devices.
        if (devType == EDeviceType.DEV_PHOTOLAB)
        {
            if (bBootloader)
            {
                if (!bComplete)
                {
                    strFileNameSoftware = m_strProgFileNamePhotoLab;
                    if (!Program.g_com2Dev.DEVProgram(strPath, strFileNameSoftware, true))
                        return false;
                    // Blocks the calling thread for 12.5 s after programming, before any further
                    // command is sent; the other devices wait 5 s.
                    System.Threading.Thread.Sleep(12500);
                }
                else
                {
                    // For DEV_PHOTOLAB, the bComplete pass only sets the device clock to the PC's
                    // local time.
                    if (!Program.g_com2Dev.DEVSetDateTime(System.DateTime.Now))
                    {
                        return false;
                    }
                }
            }
            else
            {
                strFileNameSoftware = m_strProgFileNamePhotoLab;
                if (!Program.g_com2Dev.DEVProgram(strPath, strFileNameSoftware, true))
                    return false;
                System.Threading.Thread.Sleep(12500);
                if (!Program.g_com2Dev.DEVSetDateTime(System.DateTime.Now))
                {
                    return false;
                }
            }
        }
        else
        {
            if (bBootloader)
            {
                if (!(bComplete))
                {
                    // The first step for the other devices is the EEPROM image. Both 750 variants
                    // use m_strProgFileNameTurb750EEP; all others use the _EEP image, or the _PT
                    // image when bIsM16C65 is false.
                    if ((devType == EDeviceType.DEV_TURB_750_IR) || (devType == EDeviceType.DEV_TURB_750_T))
                    {
                        strFileNameEEPROM = m_strProgFileNameTurb750EEP;                    
                    }
                    else
                    {
                        strFileNameEEPROM = m_strProgFileNamepHotoFlexEEP;
                        if (!bIsM16C65) strFileNameEEPROM = m_strProgFileNamepHotoFlexEEPPT;
                    }
                    if (!Program.g_com2Dev.DEVProgram(strPath, strFileNameEEPROM, false))
                        return false;
                    System.Threading.Thread.Sleep(5000);
                }
                else
                {
                    // DEVStartEEPWriter must succeed before the software image is programmed; it
                    // relies on the EEPROM image loaded in the bComplete false pass.
                    if (!(Program.g_com2Dev.DEVStartEEPWriter()))
                    {
                        return false;
                    }
                    if ((devType == EDeviceType.DEV_TURB_750_IR) || (devType == EDeviceType.DEV_TURB_750_T))
                    {
                        strFileNameSoftware = m_strProgFileNameTurb750;
                    }
                    else
                    {
                        // Software image choice: the default image when bIsM16C65 is true;
                        // otherwise the _T image, except DEV_PHOTOFLEX, which takes _P. This
                        // matches GetProgFileVersion; for example, DEV_TURB_430_IR with the flag
                        // false gets m_strProgFileNamepHotoFlexT in both methods.
                        strFileNameSoftware = m_strProgFileNamepHotoFlex;
                        if (!bIsM16C65)
                        {
                            strFileNameSoftware = m_strProgFileNamepHotoFlexT;
                            if (devType == EDeviceType.DEV_PHOTOFLEX)
                                strFileNameSoftware = m_strProgFileNamepHotoFlexP;
                        }
                    }

                    if (!Program.g_com2Dev.DEVProgram(strPath, strFileNameSoftware, false))
                        return false;
                    System.Threading.Thread.Sleep(5000);
                    if (bIntern)
                    {
                        // The manufacturer is written only when bIntern is set; otherwise manType
                        // is not used at all.
                        if (!(Program.g_com2Dev.DEVSetManufacturer(manType)))
                        {
                            return false;
                        }
                    }
                    if (!Program.g_com2Dev.DEVSetDateTime(System.DateTime.Now))
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Without bootloader, the same steps run back to back: EEPROM image, wait, start
                // the writer, software image, wait, optional manufacturer, clock.
                if ((devType == EDeviceType.DEV_TURB_750_IR) || (devType == EDeviceType.DEV_TURB_750_T))
                {
                    strFileNameEEPROM = m_strProgFileNameTurb750EEP;
                }
                else
                {
                    strFileNameEEPROM = m_strProgFileNamepHotoFlexEEP;
                    if (!bIsM16C65) strFileNameEEPROM = m_strProgFileNamepHotoFlexEEPPT;
                }
                if (!Program.g_com2Dev.DEVProgram(strPath, strFileNameEEPROM, false))
                    return false;
                System.Threading.Thread.Sleep(5000);
                if (!(Program.g_com2Dev.DEVStartEEPWriter()))
                {
                    return false;
                }
                if ((devType == EDeviceType.DEV_TURB_750_IR) || (devType == EDeviceType.DEV_TURB_750_T))
                {
                    strFileNameSoftware = m_strProgFileNameTurb750;
                }
                else
                {
                    strFileNameSoftware = m_strProgFileNamepHotoFlex;
                    if (!bIsM16C65)
                    {
                        strFileNameSoftware = m_strProgFileNamepHotoFlexT;
                        if (devType == EDeviceType.DEV_PHOTOFLEX)
                            strFileNameSoftware = m_strProgFileNamepHotoFlexP;
                    }
                }

                if (!Program.g_com2Dev.DEVProgram(strPath, strFileNameSoftware, false))
                    return false;
                System.Threading.Thread.Sleep(5000);
                if (bIntern)
                {
                    if (!(Program.g_com2Dev.DEVSetManufacturer(manType)))
                    {
                        return false;
                    }
                }
                if (!Program.g_com2Dev.DEVSetDateTime(System.DateTime.Now))
                {
                    return false;
                }
            }
        }
        return true;
    }
    #endregion

    #region CUpdate - private functions
    /// <summary>
    /// Finds the first occurrence of strIdentifier in the image text, takes 44 characters from
    /// there, drops the identifier, cuts at the last "00" and decodes the remaining hex digits. If
    /// the identifier is missing, if fewer than 44 characters follow the match, or if no "00"
    /// remains, a Substring call throws and the method returns false.
    /// </summary>
    private bool GetFileVersion(ref string strFileVersion, string strFilePath, string strIdentifier)
    {
        string strBuff = "";
        int nStart = 0;
        #region GetFileVersion
        try
        {
            strBuff = File.ReadAllText(strFilePath);
            nStart = strBuff.IndexOf(strIdentifier);
            strBuff = strBuff.Substring(nStart, 44);
            strBuff = strBuff.Substring(strIdentifier.Length);
            // With the 10-character identifier, 34 characters remain, and everything from the last
            // "00" on is dropped. For example, "312E303500AB" would become "312E3035".
            nStart = strBuff.LastIndexOf("00");
            strBuff = strBuff.Substring(0, nStart);
            if (!HexString2Ascii(ref strFileVersion, strBuff))
                return false;
        }
        catch (Exception ex)
        {
            string strException = ex.Message;
            return false;
        }
        return true;
        #endregion
    }

    /// <summary>
    /// Reads strHex two characters at a time as one byte and appends the matching character, so
    /// "312E3035" gives "1.05". An odd trailing character is ignored. A non-hex pair makes
    /// int.Parse throw, and the method returns false with strAscii left empty.
    /// </summary>
    private bool HexString2Ascii(ref string strAscii, string strHex)
    {
        System.Text.StringBuilder stbRet = new System.Text.StringBuilder();
        strAscii = "";
        #region HexString2Ascii
        try
        {
            for (int PosByte = 0; PosByte <= (strHex.Length - 2); PosByte = PosByte + 2)
            {
                stbRet.Append(Convert.ToString(Convert.ToChar(int.Parse(strHex.Substring(PosByte, 2),
                                                System.Globalization.NumberStyles.HexNumber))));
            }
            strAscii = stbRet.ToString();
        }
        catch (Exception ex)
        {
            string strException = ex.Message;
            return false;
        }
        return true;
        #endregion
    }
    #endregion
}
}
