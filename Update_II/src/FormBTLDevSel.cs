/*
 * Decides which instrument family an update targets and, for PhotoFlex, whether the hardware is
 * old or new, and writes the result into Program.g_curDevice. The constructor sets captions from
 * Program.g_resMan. It then asks GetDevTypeFromFile which program files the package holds, to lock
 * or preset the family choice, and fixes the tab order. The Shown handler relabels the PhotoFlex
 * choice by manufacturer and closes at once with OK when the package holds only PhotoLab files. OK
 * writes m_devType and, for PhotoFlex, the hardware flag from IsHWNew, keeping the dialog open on
 * an invalid serial.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ValvaNia;

namespace Update_II
{
    /// <summary>
    /// Dialog that picks the connected instrument family and, for PhotoFlex, records old or new
    /// hardware from the serial number.
    /// </summary>
    public class FormBTLDevSel : System.Windows.Forms.Form
    {
        /// <summary>
        /// Designer container, released in Dispose only when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.GroupBox grpDevice;
        private System.Windows.Forms.RadioButton radDevPHotoFlex;
        private System.Windows.Forms.RadioButton radDevPhotoLab;
        private System.Windows.Forms.GroupBox grpHardware;
        private System.Windows.Forms.Label lblSerNoEnter;
        private System.Windows.Forms.MaskedTextBox mtxtSerNo;

        /// <summary>
        /// Presets the dialog before it appears; GetDevTypeFromFile runs here and again in the
        /// Shown handler, each call querying Program.g_curUpdate again.
        /// </summary>
        public FormBTLDevSel()
        {
            InitializeComponent();

            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            Text = Program.g_resMan.GetString("strDevSelectionCaption");
            cmdCancel.Text = Program.g_resMan.GetString("strCommonCancel");
            cmdOK.Text = Program.g_resMan.GetString("strCommonOK");
            grpDevice.Text = Program.g_resMan.GetString("strDevice");

            radDevPHotoFlex.Text = "pHotoFlex STD / pH / Turb / Turb 430";

            radDevPhotoLab.Text = "PhotoLab S6/S12";

            grpHardware.Text = Program.g_resMan.GetString("strHardware");

            lblSerNoEnter.Text = Program.g_resMan.GetString("strNoteEnterSerNo");

            // Eight digits, enough for the upper serial bound.
            mtxtSerNo.Mask = "00000000";

            EDeviceType devType = EDeviceType.DEV_UNKNOWN;

            // True only for a package with exactly one family; devType then names that family,
            // otherwise it stays Unknown.
            bool bInstPackage = GetDevTypeFromFile(ref devType);
            // A single-family package locks the family choice.
            if (bInstPackage)
            {
                grpDevice.Enabled = false;
            }
            else
            {
                grpDevice.Enabled = true;
            }

            // PhotoFlex is the default; only a PhotoLab-only package overrides it.
            radDevPHotoFlex.Checked = true;
            if (devType == EDeviceType.DEV_PHOTOLAB)
            {
                // Checking PhotoLab clears the PhotoFlex button, since both sit in grpDevice, and
                // the CheckedChanged events call AdaptControls.
                radDevPhotoLab.Checked = true;
                grpHardware.Enabled = false;
            }

            // Puts serial entry first in the tab order, overriding the designer values.
            grpHardware.TabIndex = 0;
            cmdOK.TabIndex = 1;
            cmdCancel.TabIndex = 2;
            grpDevice.TabIndex = 3;

            // Re-applies the enable rule to the final radio state; for a PhotoLab package it
            // repeats the disable done just above.
            AdaptControls();
        }

        /// <summary>
        /// Runs after the constructor, when the form first appears, so a PhotoLab-only package
        /// closes the dialog right after it is shown.
        /// </summary>
        private void FormBTLDevSel_Shown(object sender, EventArgs e)
        {
            EManufacturerType manufacturerID = EManufacturerType.MAN_UNKNOWN;
            bool bRet = Program.g_curUpdate.GetManufacturerFromPackage(ref manufacturerID);
            // Packages from this manufacturer relabel the PhotoFlex choice with their own model
            // names.
            if (bRet && manufacturerID == EManufacturerType.MAN_QUALAREL)
            {
                radDevPHotoFlex.Text = "V-3000 / V-3000 Pro / V-3000 Turb";
            }
            EDeviceType devType = EDeviceType.DEV_UNKNOWN;
            // The return value is not needed here, because devType is PhotoLab only when the
            // PhotoLab file alone was found.
            GetDevTypeFromFile(ref devType);
            // A PhotoLab-only package ends the dialog with OK and no user input, since PhotoLab
            // needs no serial number.
            if (devType == EDeviceType.DEV_PHOTOLAB)
            {
                Program.g_curDevice.m_devType = EDeviceType.DEV_PHOTOLAB;
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
        }

        private void radDevPHotoFlex_CheckedChanged(object sender, EventArgs e)
        {
            AdaptControls();
        }

        private void radDevPhotoLab_CheckedChanged(object sender, EventArgs e)
        {
            AdaptControls();
        }

        /// <summary>
        /// Commits the chosen family to Program.g_curDevice and closes with OK. On an invalid
        /// PhotoFlex serial it shows a warning and leaves the dialog open for another try.
        /// </summary>
        private void cmdOK_Click(object sender, EventArgs e)
        {
            if (radDevPHotoFlex.Checked == true)
            {
                // DevType is set before the serial is checked, so an invalid serial leaves it as
                // PhotoFlex while the dialog stays open.
                Program.g_curDevice.m_devType = EDeviceType.DEV_PHOTOFLEX;
                bool bHWNew = true;
                bool bRet = IsHWNew(ref bHWNew);
                if (bRet == true)
                {
                    // m_bIsM16C65 becomes true for serials from 12420001 up and false for serials
                    // below that.
                    Program.g_curDevice.m_bIsM16C65 = bHWNew;
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show(Program.g_resMan.GetString("strErrSerNoInvalid"), Program.g_resMan.GetString("strMsgBoxError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

            }
            else if (radDevPhotoLab.Checked == true)
            {
                Program.g_curDevice.m_devType = EDeviceType.DEV_PHOTOLAB;
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
            else
            {
                // Reached only if neither family is checked; treated as cancel.
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
            }
        }

        /// <summary>
        /// Closes without writing anything to Program.g_curDevice.
        /// </summary>
        private void cmdCancel_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Asks Program.g_curUpdate for each family's program-file version. Both calls write into
        /// verNumber, so only the two found flags decide the result. Example: PhotoFlex found and
        /// PhotoLab not gives DEV_PHOTOFLEX and true.
        /// </summary>
        private bool GetDevTypeFromFile(ref EDeviceType devType)
        {
            bool bRet = false;
            bool bPhotoLabFileFound = false;
            bool bPHotoFlexFileFound = false;
            int verNumber = 0;

            devType = EDeviceType.DEV_UNKNOWN;

            // If building the executable's folder path throws, the method returns false with
            // devType still Unknown.
            try
            {
                string strPath;
                strPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\";
            }
            catch (Exception ex)
            {
                string errMsg = ex.Message;
                return false;
            }

            bPHotoFlexFileFound = Program.g_curUpdate.GetProgFileVersion(ref verNumber, true, EDeviceType.DEV_PHOTOFLEX);
            bPhotoLabFileFound = Program.g_curUpdate.GetProgFileVersion(ref verNumber, true, EDeviceType.DEV_PHOTOLAB);
            // A package counts as single-family only when exactly one of the two program-file
            // lookups succeeds. If both or neither succeed, the type stays Unknown and the method
            // returns false.
            if (bPHotoFlexFileFound == true && bPhotoLabFileFound == false)
            {
                devType = EDeviceType.DEV_PHOTOFLEX;
                bRet = true;
            }
            if (bPhotoLabFileFound == true && bPHotoFlexFileFound == false)
            {
                devType = EDeviceType.DEV_PHOTOLAB;
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Parses the masked serial and classifies it, returning false for unparsable or
        /// out-of-range input. Example: 9000000 is in range and below 12420001, so the method
        /// returns true with bHWNew false; 50010002 returns false. The eight-digit mask tops out at
        /// 99999999, which fits in an int.
        /// </summary>
        private bool IsHWNew(ref bool bHWNew)
        {
            int serNumber;
            // Defaults to new hardware, so after a false return the out value is still true.
            bHWNew = true;
            try
            {
                serNumber = Convert.ToInt32(mtxtSerNo.Text);
            }
            catch (Exception ex)
            {
#pragma warning disable 168
                string errMsg = ex.Message;
#pragma warning restore 168
                return false;
            }
            // Accepted serials lie in 5010001..50010001 inclusive. Anything outside that range
            // counts as invalid, and so does text Convert cannot parse, such as empty input, which
            // throws.
            if (serNumber < 5010001 || serNumber > 50010001)
            {
                return false;
            }
            // Serials below 12420001 mean old hardware: 12420000 gives false, 12420001 gives true.
            if (serNumber < 12420001)
            {
                bHWNew = false;
            }
            return true;

        }

        /// <summary>
        /// Serial entry is enabled only for PhotoFlex. Always returns true.
        /// </summary>
        private bool AdaptControls()
        {
            // Called from the constructor and both CheckedChanged handlers, none of which reads
            // the return value.
            if (radDevPhotoLab.Checked)
            {
                grpHardware.Enabled = false;
            }
            else
            {
                grpHardware.Enabled = true;
            }
            return true;
        }

        /// <summary>
        /// Releases the designer container when disposing; the null check covers a form whose
        /// container was never created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The placeholder texts and tab indexes set here are replaced by the
        /// constructor, and the Shown, Click and CheckedChanged handlers are wired here.
        /// SuspendLayout and ResumeLayout hold back layout until all controls are added.
        /// </summary>
        private void InitializeComponent()
        {
            cmdCancel = new System.Windows.Forms.Button();
            cmdOK = new System.Windows.Forms.Button();
            grpDevice = new System.Windows.Forms.GroupBox();
            radDevPhotoLab = new System.Windows.Forms.RadioButton();
            radDevPHotoFlex = new System.Windows.Forms.RadioButton();
            grpHardware = new System.Windows.Forms.GroupBox();
            mtxtSerNo = new System.Windows.Forms.MaskedTextBox();
            lblSerNoEnter = new System.Windows.Forms.Label();
            grpDevice.SuspendLayout();
            grpHardware.SuspendLayout();
            SuspendLayout();
            // 
            // cmdCancel
            // 
            cmdCancel.Location = new System.Drawing.Point(308, 245);
            cmdCancel.Name = "cmdCancel";
            cmdCancel.Size = new System.Drawing.Size(94, 23);
            cmdCancel.TabIndex = 15;
            cmdCancel.Text = "cmdCancel";
            cmdCancel.UseVisualStyleBackColor = true;
            cmdCancel.Click += new System.EventHandler(cmdCancel_Click);
            // 
            // cmdOK
            // 
            cmdOK.Location = new System.Drawing.Point(12, 245);
            cmdOK.Name = "cmdOK";
            cmdOK.Size = new System.Drawing.Size(94, 23);
            cmdOK.TabIndex = 14;
            cmdOK.Text = "cmdOK";
            cmdOK.UseVisualStyleBackColor = true;
            cmdOK.Click += new System.EventHandler(cmdOK_Click);
            // 
            // grpDevice
            // 
            grpDevice.Controls.Add(radDevPhotoLab);
            grpDevice.Controls.Add(radDevPHotoFlex);
            grpDevice.Location = new System.Drawing.Point(12, 103);
            grpDevice.Name = "grpDevice";
            grpDevice.Size = new System.Drawing.Size(390, 83);
            grpDevice.TabIndex = 16;
            grpDevice.TabStop = false;
            grpDevice.Text = "grpDevice";
            // 
            // radDevPhotoLab
            // 
            radDevPhotoLab.AutoSize = true;
            radDevPhotoLab.Location = new System.Drawing.Point(20, 51);
            radDevPhotoLab.Name = "radDevPhotoLab";
            radDevPhotoLab.Size = new System.Drawing.Size(106, 17);
            radDevPhotoLab.TabIndex = 4;
            radDevPhotoLab.TabStop = true;
            radDevPhotoLab.Text = "radDevPhotoLab";
            radDevPhotoLab.UseVisualStyleBackColor = true;
            radDevPhotoLab.CheckedChanged += new System.EventHandler(radDevPhotoLab_CheckedChanged);
            // 
            // radDevPHotoFlex
            // 
            radDevPHotoFlex.AutoSize = true;
            radDevPHotoFlex.Location = new System.Drawing.Point(20, 25);
            radDevPHotoFlex.Name = "radDevPHotoFlex";
            radDevPHotoFlex.Size = new System.Drawing.Size(109, 17);
            radDevPHotoFlex.TabIndex = 0;
            radDevPHotoFlex.TabStop = true;
            radDevPHotoFlex.Text = "radDevPHotoFlex";
            radDevPHotoFlex.UseVisualStyleBackColor = true;
            radDevPHotoFlex.CheckedChanged += new System.EventHandler(radDevPHotoFlex_CheckedChanged);
            // 
            // grpHardware
            // 
            grpHardware.Controls.Add(mtxtSerNo);
            grpHardware.Controls.Add(lblSerNoEnter);
            grpHardware.Location = new System.Drawing.Point(11, 19);
            grpHardware.Name = "grpHardware";
            grpHardware.Size = new System.Drawing.Size(390, 75);
            grpHardware.TabIndex = 18;
            grpHardware.TabStop = false;
            grpHardware.Text = "grpHardware";
            // 
            // mtxtSerNo
            // 
            mtxtSerNo.Location = new System.Drawing.Point(21, 41);
            mtxtSerNo.Name = "mtxtSerNo";
            mtxtSerNo.Size = new System.Drawing.Size(60, 20);
            mtxtSerNo.TabIndex = 2;
            // 
            // lblSerNoEnter
            // 
            lblSerNoEnter.AutoSize = true;
            lblSerNoEnter.Location = new System.Drawing.Point(18, 22);
            lblSerNoEnter.Name = "lblSerNoEnter";
            lblSerNoEnter.Size = new System.Drawing.Size(72, 13);
            lblSerNoEnter.TabIndex = 0;
            lblSerNoEnter.Text = "lblSerNoEnter";
            // 
            // FormBTLDevSel
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(412, 279);
            Controls.Add(grpHardware);
            Controls.Add(grpDevice);
            Controls.Add(cmdCancel);
            Controls.Add(cmdOK);
            Name = "FormBTLDevSel";
            Text = "FormBTLDevSel";
            Shown += new System.EventHandler(FormBTLDevSel_Shown);
            grpDevice.ResumeLayout(false);
            grpDevice.PerformLayout();
            grpHardware.ResumeLayout(false);
            grpHardware.PerformLayout();
            ResumeLayout(false);

        }
    }
}
