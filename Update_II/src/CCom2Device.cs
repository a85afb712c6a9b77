/*
 * Wraps each device operation (connect, identify, firmware programming, EEPROM write, date/time
 * and manufacturer setting) in the same sequence: set the form's Doing text from a localized
 * resource string, start the matching asynchronous call on the form, then show the form modally.
 * Success means the start call returned true and ShowDialog returned OK. Only DEVConnect and
 * DEVIdentify pass error details back to the caller.
 */
using System;
using System.Windows.Forms;
using ValvaNia;


namespace Update_II
{
	/// <summary>
	/// Each method creates a new FormCom2Device, so every step gets its own modal progress dialog,
	/// disposed when the step ends; any exception is caught and turned into a false result.
	/// </summary>
	internal class CCom2Device
	{
		/// <summary>
		/// strErrMsg is left as the caller passed it if the async start fails, because that path
		/// returns before anything is assigned.
		/// </summary>
		public bool DEVConnect(ref string strErrMsg)
		{
			bool rltYN = false;

			try
			{
				using FormCom2Device frmCom2Device = new FormCom2Device();
				frmCom2Device.Doing = Program.g_resMan.GetString("strLoginSearchDevice") + "...";
				// The operation is started before ShowDialog, since ShowDialog blocks until the
				// dialog closes.
				if (!frmCom2Device.AsyncDEVConnect())
					return false;
				DialogResult dlgResult = frmCom2Device.ShowDialog();
				// DataStr is copied whatever the dialog result, so on success strErrMsg also
				// receives the form's DataStr.
				strErrMsg = frmCom2Device.DataStr;

				if (dlgResult != DialogResult.OK)
					return false;
				rltYN = true;
			}
			catch (System.Exception ex)
			{
				strErrMsg = ex.Message;
				return false;
			}

			return rltYN;
		}

		/// <summary>
		/// Error codes: -1 when the async start fails, -3 when an exception is caught, otherwise
		/// the form's ErrCode after a non-OK dialog.
		/// </summary>
		public bool DEVIdentify(ref int nErrCode, ref string strErrMsg)
		{
			// Both outputs are reset first, so a true result always leaves 0 and an empty message.
			nErrCode = 0;
			strErrMsg = "";

			try
			{
				using FormCom2Device frmCom2Device = new FormCom2Device();
				frmCom2Device.Doing = Program.g_resMan.GetString("strDeviceGetIdentity") + "...";
				if (!frmCom2Device.AsyncDEVIdentify())
				{
					nErrCode = -1;
					return false;
				}
				DialogResult dlgResult = frmCom2Device.ShowDialog();
				if (dlgResult != DialogResult.OK)
				{
					nErrCode = frmCom2Device.ErrCode;
					strErrMsg = frmCom2Device.DataStr;
					return false;
				}
			}
			catch (System.Exception ex)
			{
				strErrMsg = ex.Message;
				nErrCode = -3;
				return false;
			}

			return true;
		}

		/// <summary>
		/// The full path is plain concatenation, so strProgDirPath needs a trailing separator:
		/// "C:\fw\" + "a.bin" gives "C:\fw\a.bin". bDelay is passed through unchanged.
		/// </summary>
		public bool DEVProgram(String strProgDirPath, String strProgFileName, bool bDelay)
		{
			bool rltYN = false;

			try
			{
				using FormCom2Device frmCom2Device = new FormCom2Device();
				// The file name appears on a second line in parentheses under the progress text.
				frmCom2Device.Doing = Program.g_resMan.GetString("strUpdateProgramming") + "..." + Environment.NewLine + "(" + strProgFileName + ")";
				if (!frmCom2Device.AsyncDEVProgram(strProgDirPath + strProgFileName, bDelay))
					return false;
				DialogResult dlgResult = frmCom2Device.ShowDialog();
				if (dlgResult != DialogResult.OK)
					return false;

				rltYN = true;
			}
			catch (System.Exception ex)
			{
				string strEx = ex.Message;
				return false;
			}

			return rltYN;
		}

		/// <summary>
		/// Reports only success or failure; no error code or message reaches the caller.
		/// </summary>
		public bool DEVStartEEPWriter()
		{
			try
			{
				using FormCom2Device frmCom2Device = new FormCom2Device();
				frmCom2Device.Doing = Program.g_resMan.GetString("strUpdateWriting2EEPROM") + "...";
				if (!frmCom2Device.AsyncDEVStartEEPWriter())
					return false;
				DialogResult dlgResult = frmCom2Device.ShowDialog();
				if (dlgResult != DialogResult.OK)
					return false;
			}
			catch (System.Exception ex)
			{
				string strEx = ex.Message;
				return false;
			}

			return true;
		}

		public bool DEVSetDateTime(DateTime setDateTime)
		{
			try
			{
				using FormCom2Device frmCom2Device = new FormCom2Device();
				frmCom2Device.Doing = Program.g_resMan.GetString("strUpdateDateTime") + "...";
				if (!frmCom2Device.AsyncDEVSetDateTime(setDateTime))
					return false;
				DialogResult dlgResult = frmCom2Device.ShowDialog();
				if (dlgResult != DialogResult.OK)
					return false;
			}
			catch (System.Exception ex)
			{
				string strEx = ex.Message;
				return false;
			}

			return true;
		}

		public bool DEVSetManufacturer(EManufacturerType manType)
		{
			try
			{
				using FormCom2Device frmCom2Device = new FormCom2Device();
				frmCom2Device.Doing = Program.g_resMan.GetString("strUpdateManufacturer") + "...";
				if (!frmCom2Device.AsyncDEVSetManufacturer(manType))
					return false;
				DialogResult dlgResult = frmCom2Device.ShowDialog();
				if (dlgResult != DialogResult.OK)
					return false;
			}
			catch (System.Exception ex)
			{
				string strEx = ex.Message;
				return false;
			}

			return true;
		}
	}
}
