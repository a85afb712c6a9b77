/*
 * Runs one instrument operation on a background thread while a modal dialog stays responsive. Each
 * public Async method wraps a CConnection call in a Func<bool> and hands it to Start, which
 * launches the thread and starts a 100 ms timer. The worker stores its outcome and a done flag in
 * volatile fields. The timer, on the UI thread, copies progress to the bar and, once the flag is
 * set, closes the dialog through DialogResult. Connect scans serial ports and replaces
 * Program.g_curDevice with the identity it finds, and the other operations read their port and
 * baud rate from that identity.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Update_II.Properties;
using ValvaNia;

namespace Update_II
{
    /// <summary>
    /// Modal progress dialog for one step: an Async... method starts the matching CConnection call
    /// in the background, and the dialog closes itself when the call ends, with DialogResult.OK on
    /// success only. All steps use the port and baud rate in Program.g_curDevice.
    /// </summary>
    internal class FormCom2Device : Form
    {
        /// <summary>
        /// Result text for the caller: the no-device message from Connect, an exception message
        /// from the worker, or what DEVIdentify writes into it by ref.
        /// </summary>
        public string DataStr = "";
        /// <summary>
        /// Only DEVIdentify receives this by ref, so every other step leaves it at 0.
        /// </summary>
        public int ErrCode = 0;

        private Label lblDoing;
        private ProgressBar prgProgress;
        private System.Windows.Forms.Timer tmrPoll;
        private CConnection m_connection = new CConnection();
        /// <summary>
        /// Written only by the worker thread and read by the timer; m_bResult is set before
        /// m_bDone, so a tick that sees m_bDone also sees the final result.
        /// </summary>
        private volatile bool m_bDone;
        private volatile bool m_bResult;
        /// <summary>
        /// Percent reported by DEVProgram's callback on the worker thread; the tick clamps it
        /// before showing it.
        /// </summary>
        private volatile int m_nProgress_Pc;

        public FormCom2Device()
        {
            lblDoing = new Label();
            lblDoing.SetBounds(12, 12, 330, 40);
            prgProgress = new ProgressBar();
            prgProgress.SetBounds(12, 60, 330, 20);
            prgProgress.Visible = false;
            tmrPoll = new System.Windows.Forms.Timer();
            // The timer ticks on the UI thread, so it may touch the controls, which the worker
            // thread must not.
            tmrPoll.Interval = 100;
            tmrPoll.Tick += new EventHandler(tmrPoll_Tick);
            Controls.Add(lblDoing);
            Controls.Add(prgProgress);
            ClientSize = new System.Drawing.Size(354, 92);
            Text = Program.g_resMan.GetString("strMainCaption");
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
        }

        public string Doing
        {
            get { return lblDoing.Text; }
            set { lblDoing.Text = value; }
        }

        public bool AsyncDEVConnect()
        {
            return Start(Connect);
        }

        public bool AsyncDEVIdentify()
        {
            // Passes the static field itself by ref, so DEVIdentify writes its findings straight
            // into the shared device identity.
            return Start(delegate { return m_connection.DEVIdentify(ref Program.g_curDevice, ref ErrCode, ref DataStr); });
        }

        public bool AsyncDEVProgram(string strFilePath, bool bDelay)
        {
            // Only programming reports progress, so only this step shows the bar.
            prgProgress.Visible = true;
            return Start(delegate
            {
                return m_connection.DEVProgram(Program.g_curDevice.m_strConnectedViaPort, Program.g_curDevice.m_uiBaudrate_Baud,
                                               strFilePath, bDelay, delegate (int nProgr_Pc) { m_nProgress_Pc = nProgr_Pc; });
            });
        }

        public bool AsyncDEVStartEEPWriter()
        {
            return Start(delegate { return m_connection.DEVStartEEPWriter(Program.g_curDevice.m_strConnectedViaPort, Program.g_curDevice.m_uiBaudrate_Baud); });
        }

        public bool AsyncDEVSetDateTime(DateTime setDateTime)
        {
            return Start(delegate
            {
                CDeviceIdentity dev = Program.g_curDevice;
                return m_connection.DEVSetDateTime(ref dev.m_strSoftVersion, ref dev.m_strProgVersion, dev.m_devType,
                                                   dev.m_strConnectedViaPort, dev.m_uiBaudrate_Baud, setDateTime);
            });
        }

        public bool AsyncDEVSetManufacturer(EManufacturerType manType)
        {
            return Start(delegate { return m_connection.DEVSetManufacturer(Program.g_curDevice.m_strConnectedViaPort, Program.g_curDevice.m_uiBaudrate_Baud, manType); });
        }

        /// <summary>
        /// Tries the last port first, then COM1 ... COM20: a normal instrument, else an active
        /// bootloader.
        /// </summary>
        private bool Connect()
        {
            // The last saved baud rate is used for every port tried.
            uint uiBaudrate_Baud = Settings.Default.uiLastBaudrate_Baud;
            List<string> ports = new List<string>();
            ports.Add(Settings.Default.strLastCOMPort);
            // Builds the scan order: with a saved "COM3" the list is COM3, COM1, COM2, COM4 ...
            // COM20 (20 entries), while a saved name outside COM1 to COM20 makes 21.
            for (int i = 1; i <= 20; i++)
            {
                if (!ports.Contains("COM" + i))
                    ports.Add("COM" + i);
            }
            foreach (string strPort in ports)
            {
                bool bDetected = m_connection.DEVDetect(strPort, uiBaudrate_Baud);
                // The bootloader query runs on a port only when DEVDetect finds no normal
                // instrument there.
                if (bDetected || m_connection.DEVIsBootloaderActive(strPort))
                {
                    // Any earlier identity is dropped; the fresh one holds only port, baud rate
                    // and the bootloader flag until later steps fill it in.
                    Program.g_curDevice = new CDeviceIdentity();
                    Program.g_curDevice.m_strConnectedViaPort = strPort;
                    Program.g_curDevice.m_uiBaudrate_Baud = uiBaudrate_Baud;
                    Program.g_curDevice.m_bBootloaderActive = !bDetected;
                    // With a bootloader the scan ends here whatever the CPU query returns, and the
                    // port is not saved as the last port.
                    if (!bDetected)
                        return m_connection.DEVGetBootloaderCPU(ref Program.g_curDevice.m_bIsM16C65, strPort);
                    // Only a normally detected instrument's port is remembered, so the next scan
                    // tries it first.
                    Settings.Default.strLastCOMPort = strPort;
                    Settings.Default.Save();
                    return true;
                }
            }
            // Reached only when no port in the list answered in either way.
            DataStr = Program.g_resMan.GetString("strErrNoDevice");
            return false;
        }

        /// <summary>
        /// Returns true once the thread is running, not when the call succeeds; the outcome arrives
        /// later as the dialog's DialogResult.
        /// </summary>
        private bool Start(Func<bool> call)
        {
            try
            {
                Thread thread = new Thread(delegate ()
                {
                    try
                    {
                        // If the call throws, m_bResult keeps its earlier value (false on a new
                        // form), so the dialog ends with Abort and DataStr holds the message.
                        m_bResult = call();
                    }
                    catch (Exception ex)
                    {
                        DataStr = ex.Message;
                    }
                    // Set whether the call returned or threw, so the dialog closes in both cases.
                    m_bDone = true;
                });
                // A background thread does not keep the process alive if the window goes away
                // while a device call is still running.
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                // If the thread can't be started, the timer never runs and the caller gets false
                // at once.
                DataStr = ex.Message;
                return false;
            }
            tmrPoll.Start();
            return true;
        }

        private void tmrPoll_Tick(object sender, EventArgs e)
        {
            // Clamps to the bar's default 0 to 100 range, e.g. 130 becomes 100 and -5 becomes 0,
            // because ProgressBar.Value throws outside Minimum..Maximum.
            prgProgress.Value = Math.Min(Math.Max(m_nProgress_Pc, 0), 100);
            if (!m_bDone)
                return;
            tmrPoll.Stop();
            // Setting DialogResult on a modal form closes it and returns this value from
            // ShowDialog.
            DialogResult = m_bResult ? DialogResult.OK : DialogResult.Abort;
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not in a component container, so the form disposes of it here.
            if (disposing)
                tmrPoll.Dispose();
            base.Dispose(disposing);
        }
    }
}
