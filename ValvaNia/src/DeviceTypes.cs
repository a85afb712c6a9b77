/*
 * Declares the device-type and manufacturer enumerations, plus a delegate for callbacks that
 * report progress as one integer.
 */
namespace ValvaNia
{
	/// <summary>
	/// DEV_UNKNOWN comes first, so it is zero and the default for uninitialized fields; MAN_UNKNOWN
	/// does the same below.
	/// </summary>
	public enum EDeviceType { DEV_UNKNOWN, DEV_PHOTOFLEX, DEV_PHOTOFLEX_TURB, DEV_TURB_430_IR, DEV_TURB_430_T, DEV_PHOTOLAB, DEV_TURB_750_IR, DEV_TURB_750_T }		
	public enum EManufacturerType { MAN_UNKNOWN, MAN_QUALAREL, MAN_CHEMETRICS, MAN_YSI }
	public delegate void delUpdateProgress(int nProgr_Pc);

}
