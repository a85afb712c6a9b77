/*
 * Holds what is known about one connected device: hardware flag, bootloader state, device and
 * manufacturer type, name and version strings, port and baud rate. The default constructor sets
 * fixed starting values, the copy constructor copies every field from another instance, and
 * SoftVersion turns the stored version text into one integer.
 */
using System;

namespace ValvaNia
{
    public class CDeviceIdentity
    {
        public bool m_bIsM16C65;
        public bool m_bBootloaderActive;
        public EDeviceType m_devType;
        public EManufacturerType m_manType;
        public string m_strName = "";
        public string m_strSerNo = "";
        public string m_strPCBNumber = "";
        public string m_strSoftVersion = "";
        public string m_strProgVersion = "";
        public string m_strConnectedViaPort = "COM1";
        public uint m_uiBaudrate_Baud = 4800;

        /// <summary>
        /// The body repeats the field initializers, so a new instance starts with both types
        /// unknown, empty strings, and COM1 at 4800 baud.
        /// </summary>
        public CDeviceIdentity() {
            this.m_bIsM16C65 = false;
            this.m_bBootloaderActive = false;
            this.m_devType = EDeviceType.DEV_UNKNOWN;
            this.m_manType = EManufacturerType.MAN_UNKNOWN;
            this.m_strName = "";
            this.m_strSerNo = "";
            this.m_strPCBNumber = "";
            this.m_strSoftVersion = "";
            this.m_strProgVersion = "";
            this.m_strConnectedViaPort = "COM1";
            this.m_uiBaudrate_Baud = 4800;
        }

        /// <summary>
        /// Copy constructor; strings are immutable, so sharing the references keeps the copy
        /// independent.
        /// </summary>
        public CDeviceIdentity(CDeviceIdentity rhs) {
            // A null rhs throws NullReferenceException on the first read.
            this.m_bIsM16C65 = rhs.m_bIsM16C65;
            this.m_bBootloaderActive = rhs.m_bBootloaderActive;
            this.m_devType = rhs.m_devType;
            this.m_manType = rhs.m_manType;
            this.m_strName = rhs.m_strName;
            this.m_strSerNo = rhs.m_strSerNo;
            this.m_strPCBNumber = rhs.m_strPCBNumber;
            this.m_strSoftVersion = rhs.m_strSoftVersion;
            this.m_strProgVersion = rhs.m_strProgVersion;
            this.m_strConnectedViaPort = rhs.m_strConnectedViaPort;
            this.m_uiBaudrate_Baud = rhs.m_uiBaudrate_Baud;
        }

        /// <summary>
        /// Packs "major.minor" into one comparable int as major * 100 + minor, e.g. "2.15" gives
        /// 215. A minor of 100 or more overlaps the next major.
        /// </summary>
        public int SoftVersion {
            get {
                int iVersion = 0;
                try {
                    char[] sep = { '.' };
                    // Any text that is not exactly two dot-separated numbers, such as "2", "2.x" or
                    // "2.1.3", gives 0.
                    string[] str = this.m_strSoftVersion.Split(sep);
                    // Leading zeros in the minor part are lost, so "1.5" and "1.05" both give 1 *
                    // 100 + 5 = 105.
                    if (str.GetLength(0) == 2) {
                        iVersion = Int32.Parse(str[0]);
                        iVersion *= 100;
                        iVersion += Int32.Parse(str[1]);
                    }
                }
                catch (Exception ex) {
                    // Besides non-numeric parts, a null m_strSoftVersion and a part too large for
                    // Int32 also throw, and they end here with 0.
                    string strDummy = ex.Message;
                    iVersion = 0;
                }
                return iVersion;
            }
        }
    }
}
