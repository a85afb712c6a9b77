/*
 * Main window that drives a session through shared state in Program. Connect finds the instrument
 * with g_com2Dev. It then identifies the instrument or, when only a bootloader answers, lets the
 * user pick the device in a dialog, may ask for a more exact type, and shows the result. Update
 * runs g_curUpdate's software update for the device in g_curDevice and refreshes the display. Only
 * ShowDevice enables the Update button, so an update needs a connect that got that far.
 */
using System;
using System.Windows.Forms;
using ValvaNia;

namespace Update_II
{
    /// <summary>
    /// Main window: shows the connected instrument and the package's versions for its type, and
    /// starts connecting and updating.
    /// </summary>
    internal class FormMain : Form
    {
        private TextBox txtInfo;
        private Button cmdConnect;
        private Button cmdUpdate;

        public FormMain()
        {
            txtInfo = new TextBox();
            txtInfo.Multiline = true;
            txtInfo.ReadOnly = true;
            txtInfo.SetBounds(12, 12, 400, 170);
            cmdConnect = new Button();
            cmdConnect.SetBounds(12, 192, 94, 23);
            cmdConnect.Text = Program.g_resMan.GetString("strConnect");
            cmdConnect.Click += new EventHandler(cmdConnect_Click);
            cmdUpdate = new Button();
            cmdUpdate.SetBounds(318, 192, 94, 23);
            cmdUpdate.Text = Program.g_resMan.GetString("strUpdate");
            // Stays off until a connect reaches ShowDevice.
            cmdUpdate.Enabled = false;
            cmdUpdate.Click += new EventHandler(cmdUpdate_Click);
            Controls.Add(txtInfo);
            Controls.Add(cmdConnect);
            Controls.Add(cmdUpdate);
            ClientSize = new System.Drawing.Size(424, 227);
            Text = Program.g_resMan.GetString("strMainCaption");
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
        }

        private void cmdConnect_Click(object sender, EventArgs e)
        {
            string strErrMsg = "";
            int nErrCode = 0;
            // Disabled first, so any early return below (an error or a cancelled dialog) leaves
            // Update unavailable for a half-finished connection.
            cmdUpdate.Enabled = false;
            if (!Program.g_com2Dev.DEVConnect(ref strErrMsg))
            {
                ShowError(strErrMsg);
                return;
            }
            // With a bootloader there is no identify; the device type used below is whatever
            // g_curDevice holds after FormBTLDevSel closes with OK.
            if (Program.g_curDevice.m_bBootloaderActive)
            {
                using (FormBTLDevSel frmBTLDevSel = new FormBTLDevSel())
                {
                    if (frmBTLDevSel.ShowDialog(this) != DialogResult.OK)
                        return;
                }
            }
            else if (!Program.g_com2Dev.DEVIdentify(ref nErrCode, ref strErrMsg))
            {
                // The resource text gets the error code as {0} and the message as {1}.
                ShowError(string.Format(Program.g_resMan.GetString("strErrIdentify"), nErrCode, strErrMsg));
                return;
            }
            EDeviceType devType = Program.g_curDevice.m_devType;
            // Only these three types skip the selection dialog; every other type is refined by
            // FormDevSelection, which starts from the detected type, and cancelling it leaves
            // Update disabled.
            if (devType != EDeviceType.DEV_PHOTOLAB && devType != EDeviceType.DEV_TURB_750_IR && devType != EDeviceType.DEV_TURB_750_T)
            {
                using (FormDevSelection frmDevSelection = new FormDevSelection(devType))
                {
                    if (frmDevSelection.ShowDialog(this) != DialogResult.OK)
                        return;
                }
            }
            ShowDevice();
        }

        private void cmdUpdate_Click(object sender, EventArgs e)
        {
            CDeviceIdentity dev = Program.g_curDevice;
            EManufacturerType manType = EManufacturerType.MAN_UNKNOWN;
            // The internal path is chosen only when the package names a manufacturer other than
            // MAN_UNKNOWN; if the lookup fails, manType stays MAN_UNKNOWN.
            bool bIntern = Program.g_curUpdate.GetManufacturerFromPackage(ref manType) && manType != EManufacturerType.MAN_UNKNOWN;
            bool bOK = Program.g_curUpdate.PerformSoftwareUpdate(bIntern, dev.m_devType, manType, dev.m_bIsM16C65, dev.m_bBootloaderActive, false);
            // A device found in bootloader mode gets a second pass with both last flags true, but
            // only after the first pass succeeded; the second result then decides the message.
            if (bOK && dev.m_bBootloaderActive)
                bOK = Program.g_curUpdate.PerformSoftwareUpdate(bIntern, dev.m_devType, manType, dev.m_bIsM16C65, true, true);
            if (bOK)
                MessageBox.Show(this, Program.g_resMan.GetString("strUpdateOK"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                ShowError(Program.g_resMan.GetString("strUpdateFailed"));
            // Runs after success or failure, refreshing the shown versions and the Update button
            // from g_curDevice.
            ShowDevice();
        }

        /// <summary>
        /// Shows the instrument and the package's versions for its type; Update is enabled when
        /// the package holds that type's files.
        /// </summary>
        private void ShowDevice()
        {
            CDeviceIdentity dev = Program.g_curDevice;
            string strSoftVersion = "";
            string strProgVersion = "";
            // GetProgFileVersion fills in the package's two version strings, and its result
            // becomes the Update button's state.
            cmdUpdate.Enabled = Program.g_curUpdate.GetProgFileVersion(ref strSoftVersion, ref strProgVersion, dev.m_bIsM16C65, dev.m_devType);
            // Format slots: {0} port, {1} name, {2} serial number, {3} type, {4} and {5} the
            // instrument's versions, {6} manufacturer, {7} and {8} the package's versions; the
            // text is split at '\n' because Lines takes one string per line.
            txtInfo.Lines = string.Format(Program.g_resMan.GetString("strDeviceInfo"), dev.m_strConnectedViaPort, dev.m_strName, dev.m_strSerNo,
                                          dev.m_devType, dev.m_strSoftVersion, dev.m_strProgVersion, dev.m_manType, strSoftVersion, strProgVersion).Split('\n');
        }

        private void ShowError(string strMsg)
        {
            MessageBox.Show(this, strMsg, Program.g_resMan.GetString("strMsgBoxError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
