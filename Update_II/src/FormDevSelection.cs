/*
 * Dialog that lets the user pick one of four device types and writes the choice to
 * Program.g_curDevice. The constructor stores the incoming type, applies resource texts and checks
 * the matching radio button. When the dialog is shown, two labels may be renamed depending on the
 * manufacturer in the package. OK maps the checked button back to an EDeviceType.
 */
using System;
using System.Windows.Forms;
using ValvaNia;

namespace Update_II
{
    public partial class FormDevSelection : Form
    {
        #region FormDevSelection - Members
        /// <summary>
        /// Holds the type passed in until OK replaces it with the type of the checked button.
        /// </summary>
        private ValvaNia.EDeviceType m_devType;
        #endregion
        #region CTOR
        #region CTOR - EDeviceType
        public FormDevSelection(ValvaNia.EDeviceType devType)
        {
            InitializeComponent();
            m_devType = devType;
            #region CTOR - EDeviceType - Set Properties
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            #endregion
            #region CTOR - EDeviceType - Set Texts
            this.Text = Program.g_resMan.GetString("strDevSelectionCaption");
            this.cmdCancel.Text = Program.g_resMan.GetString("strCommonCancel");
            this.cmdOK.Text = Program.g_resMan.GetString("strCommonOK");

            this.grpDevice.Text = Program.g_resMan.GetString("strDevice");
            // The device labels are fixed strings, not resource lookups; the Shown handler may
            // overwrite two of them.
            this.radPHotoFlex.Text = "pHotoFlex STD / pHotoFlex pH";
            this.radPHotoFlexTurb.Text  = "pHotoFlex Turb";
            this.radTurb430IR.Text      = "Turb 430 IR";
            this.radTurb430T.Text       = "Turb 430 T";
            #endregion
            #region CTOR - EDeviceType - Position Controls
            // Overrides the designer tab order so that OK comes first, then Cancel, then the
            // group.
            this.cmdOK.TabIndex = 0;
            this.cmdCancel.TabIndex = 1;
            this.grpDevice.TabIndex = 2;
            #endregion
            // Must run after InitializeComponent, because it checks the radio buttons the designer
            // creates.
            AdaptControls();
        }
        #endregion
        #endregion
        #region FormDevSelection - Event Handler
        private void FormDevSelection_Shown(System.Object sender, System.EventArgs e)
        {
            ValvaNia.EManufacturerType man = ValvaNia.EManufacturerType.MAN_UNKNOWN;
            // If the manufacturer read fails, or gives any value other than the one "1" maps to,
            // the default labels stay.
            if (Program.g_curUpdate.GetManufacturerFromPackage(ref man))
            {
                if (man == ValvaNia.EManufacturerType.MAN_CHEMETRICS)
                {
                    radPHotoFlex.Text = "V-3000 / V-3000 Pro";
                    radPHotoFlexTurb.Text = "V-3000 Turb";
                }
            }
        }

        private void cmdCancel_Click(System.Object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void cmdOK_Click(System.Object sender, System.EventArgs e)
        {
            // If no button is checked, m_devType keeps the constructor's value, which is still
            // written to g_curDevice.
            if (radPHotoFlex.Checked)
                m_devType = EDeviceType.DEV_PHOTOFLEX;
            else if (radPHotoFlexTurb.Checked)
                m_devType = EDeviceType.DEV_PHOTOFLEX_TURB;
            else if (radTurb430IR.Checked)
                m_devType = EDeviceType.DEV_TURB_430_IR;
            else if (radTurb430T.Checked)
                m_devType = EDeviceType.DEV_TURB_430_T;
            Program.g_curDevice.m_devType = m_devType;
            DialogResult = DialogResult.OK;
            Close();
        }
        #endregion
        #region FormDevSelection - Common
        #region FormDevSelection - Adapt Controls
        private bool AdaptControls()
        {
            #region AdaptControls
            // Any other type, such as the 750 variants or DEV_PHOTOLAB, falls back to
            // radPHotoFlexTurb. Pressing OK without a change then turns such a type into
            // DEV_PHOTOFLEX_TURB.
            if (m_devType == EDeviceType.DEV_PHOTOFLEX)
                radPHotoFlex.Checked = true;
            else if (m_devType == EDeviceType.DEV_TURB_430_IR)
                radTurb430IR.Checked = true;
            else if (m_devType == EDeviceType.DEV_TURB_430_T)
                radTurb430T.Checked = true;
            else
                radPHotoFlexTurb.Checked = true;
            return true;
            #endregion
        }
        #endregion
        #endregion
    }
}
