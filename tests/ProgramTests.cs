/*
 * Exercises the updater program from end to end: INI parsing, editing and XML export, package
 * version and manufacturer lookup, the two selection dialogs, connecting to and identifying a
 * device over COM1, and writing an update. The constructor copies the package files next to the
 * executable and resets Program.g_curDevice, and Dispose deletes those copies, so each test starts
 * from the same files and the same device state. Device tests start a CDeviceStandIn through
 * StandIn.Start and stop it at the end. All tests share static Program state, so they depend on
 * test parallelization being disabled.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DeviceStandIn;
using Update_II;
using ValvaNia;
using Xunit;

/// <summary>
/// The program reads its package next to Application.ExecutablePath, which is the test host here:
/// each test puts stubs/package there and takes it away again.
/// </summary>
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Computed once. Application.ExecutablePath is the test host, so this is the folder where the
    /// program looks for its package.
    /// </summary>
    private static readonly string m_strExeDir = Path.GetDirectoryName(Application.ExecutablePath);

    public ProgramTests()
    {
        // Overwrite is true, so files that an earlier test edited or deleted are restored to the
        // package copies.
        foreach (string strFile in Directory.GetFiles(StandIn.PackageDir))
            File.Copy(strFile, Path.Combine(m_strExeDir, Path.GetFileName(strFile)), true);
        // A fresh identity keeps device type, port and hardware flags from leaking from one test
        // into the next.
        Program.g_curDevice = new CDeviceIdentity();
    }

    public void Dispose()
    {
        // Only names found in the package folder are deleted, so other files in the executable
        // folder stay.
        foreach (string strFile in Directory.GetFiles(StandIn.PackageDir))
            File.Delete(Path.Combine(m_strExeDir, Path.GetFileName(strFile)));
    }

    /// <summary>
    /// Searches child controls recursively and takes the first match. A wrong name makes the index
    /// throw, because Find returns an empty array.
    /// </summary>
    private static T Find<T>(Form form, string strName) where T : Control
    {
        return (T)form.Controls.Find(strName, true)[0];
    }

    [Fact]
    public void IniIsReadEditedSavedAndExported()
    {
        string strFile = Path.Combine(Path.GetTempPath(), "UpdTest.ini");
        // The input has a key before any section, a value with a trailing space, a commented key,
        // a blank line and two sections, so each case gets checked below.
        File.WriteAllText(strFile, "top=0\n[Common]\nManufacturer=1 \n;Old=2\n\n[Ports]\nLast=COM3\nBaud=4800\n");
        CIni ini = new CIni(strFile);
        // Section names match without regard to case, key names match with case, and a key is
        // searched only in its own section; a miss returns "".
        Assert.Equal("1", ini.getValue("common", "Manufacturer", true));
        Assert.Equal("", ini.getValue("Common", "manufacturer", true));
        Assert.Equal("", ini.getValue("Ports", "Manufacturer", true));
        // Setting a commented key brings back the ";Old=2" line instead of adding a second Old, as
        // the saved text shows.
        Assert.True(ini.setValue("Common", "Old", "2", true));
        Assert.Equal("2", ini.getValue("Common", "Old", true));
        Assert.True(ini.setValue("Ports", "Last", "COM4", true));
        // A new section is appended at the end with its name lower-cased, as "[new]".
        Assert.True(ini.setValue("New", "Key", "v", true));
        Assert.True(ini.deleteValue("Ports", "Baud", true));
        // After commenting, getValue returns "" until setValue writes the key again.
        Assert.True(ini.commentValue("Common", "Manufacturer", true));
        Assert.Equal("", ini.getValue("Common", "Manufacturer", true));
        Assert.True(ini.setValue("Common", "Manufacturer", "1", true));
        // Baud is already gone, so a second delete returns false.
        Assert.False(ini.deleteValue("Ports", "Baud", true));
        Assert.True(ini.Save());
        // The trailing space is trimmed, the blank line is kept and the new section comes last.
        // "\r" is stripped so the check does not depend on line endings.
        Assert.Equal("top=0\n[Common]\nManufacturer=1\nOld=2\n\n[Ports]\nLast=COM4\n[new]\nKey=v\n", File.ReadAllText(strFile).Replace("\r", ""));
        ini = new CIni(strFile);
        // Captions keep file order and their stored case. The key before the first section belongs
        // to no caption.
        Assert.Equal(new[] { "Common", "Ports", "new" }, ini.getAllCaptions());
        Assert.Equal("COM4", ini.getCaption("ports")["Last"]);
        // The root element is named after the file without its extension, and the sectionless key
        // becomes a direct child of it.
        Assert.Equal("<UpdTest><top>0</top><Common><Manufacturer>1</Manufacturer><Old>2</Old></Common><Ports><Last>COM4</Last></Ports><new><Key>v</Key></new></UpdTest>", ini.exportToXml().OuterXml);
        // A missing file throws on construction instead of giving an empty ini.
        Assert.Throws<IOException>(() => new CIni(strFile + ".missing"));
    }

    [Fact]
    public void IniEntriesAreFoundByTheirWholeNameAndValuesEndBeforeAComment()
    {
        string strFile = Path.Combine(Path.GetTempPath(), "UpdTest2.ini");
        // ManufacturerOld comes first, to show that a key whose name only starts with the searched
        // name is not matched. The ";" ends the value, and Note holds XML markup characters.
        File.WriteAllText(strFile, "[Common]\nManufacturerOld=7\nManufacturer=1 ; from the package\nNote=a & <b>\n");
        CIni ini = new CIni(strFile);
        Assert.Equal("1", ini.getValue("Common", "Manufacturer", true));
        Assert.True(ini.setValue("Common", "Manufacturer", "2", true));
        Assert.Equal("7", ini.getValue("Common", "ManufacturerOld", true));
        Assert.Equal("2", ini.getValue("Common", "Manufacturer", true));
        // The text comes back unchanged, so the export escapes values instead of parsing them as
        // markup.
        Assert.Equal("a & <b>", ini.exportToXml().DocumentElement["Common"]["Note"].InnerText);
    }

    [Theory]
    [InlineData(EDeviceType.DEV_PHOTOFLEX, true, "2.15", "1.07")]
    [InlineData(EDeviceType.DEV_PHOTOFLEX, false, "2.05", "1.04")]
    [InlineData(EDeviceType.DEV_PHOTOFLEX_TURB, false, "2.06", "1.04")]
    [InlineData(EDeviceType.DEV_TURB_430_IR, false, "2.06", "")]
    [InlineData(EDeviceType.DEV_TURB_750_T, true, "1.12", "")]
    [InlineData(EDeviceType.DEV_PHOTOLAB, true, "2.31", "")]
    public void PackageVersionsFollowTypeAndHardware(EDeviceType devType, bool bHWNew, string strSoft, string strProg)
    {
        string strVersionSoftware = "", strVersionPrograms = "";
        int nVersion = 0;
        Assert.True(Program.g_curUpdate.GetProgFileVersion(ref strVersionSoftware, ref strVersionPrograms, bHWNew, devType));
        Assert.Equal(strSoft, strVersionSoftware);
        Assert.Equal(strProg, strVersionPrograms);
        Assert.True(Program.g_curUpdate.GetProgFileVersion(ref nVersion, bHWNew, devType));
        // The integer overload is the software version without its dot, e.g. "2.15" gives 215.
        Assert.Equal(int.Parse(strSoft.Replace(".", "")), nVersion);
        Assert.False(Program.g_curUpdate.GetProgFileVersion(ref nVersion, bHWNew, EDeviceType.DEV_UNKNOWN));
    }

    [Fact]
    public void ManufacturerComesFromThePackage()
    {
        EManufacturerType manType = EManufacturerType.MAN_UNKNOWN;
        Assert.True(Program.g_curUpdate.GetManufacturerFromPackage(ref manType));
        Assert.Equal(EManufacturerType.MAN_CHEMETRICS, manType);
        // Without ProgDevice.ini the lookup fails and resets manType, even though manType held a
        // value from the first call.
        File.Delete(Path.Combine(m_strExeDir, "ProgDevice.ini"));
        Assert.False(Program.g_curUpdate.GetManufacturerFromPackage(ref manType));
        Assert.Equal(EManufacturerType.MAN_UNKNOWN, manType);
    }

    [Fact]
    public void DevSelectionPreselectsRelabelsAndStoresTheChoice()
    {
        using (FormDevSelection form = new FormDevSelection(EDeviceType.DEV_TURB_430_IR))
        {
            // The constructor argument checks the matching radio button before the form is shown.
            Assert.True(Find<RadioButton>(form, "radTurb430IR").Checked);
            form.Show();
            // Show plus DoEvents let the form's load-time code run, which changes the label of
            // radPHotoFlex.
            Application.DoEvents();
            Assert.Equal("V-3000 / V-3000 Pro", Find<RadioButton>(form, "radPHotoFlex").Text);
            Find<RadioButton>(form, "radTurb430T").Checked = true;
            // OK writes the checked type into Program.g_curDevice.
            Find<Button>(form, "cmdOK").PerformClick();
            Assert.Equal(EDeviceType.DEV_TURB_430_T, Program.g_curDevice.m_devType);
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        using (FormDevSelection form = new FormDevSelection(EDeviceType.DEV_UNKNOWN))
            Assert.True(Find<RadioButton>(form, "radPHotoFlexTurb").Checked);
    }

    [Theory]
    [InlineData("12420000", false)]
    [InlineData("12420001", true)]
    public void BootloaderSelectionTellsOldOrNewHardwareBySerialNumber(string strSerNo, bool bIsM16C65)
    {
        using (FormBTLDevSel form = new FormBTLDevSel())
        {
            form.Show();
            Application.DoEvents();
            Find<MaskedTextBox>(form, "mtxtSerNo").Text = strSerNo;
            // The flag starts opposite to the expected result, so the assert proves that OK set
            // it.
            Program.g_curDevice.m_bIsM16C65 = !bIsM16C65;
            Find<Button>(form, "cmdOK").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(EDeviceType.DEV_PHOTOFLEX, Program.g_curDevice.m_devType);
            Assert.Equal(bIsM16C65, Program.g_curDevice.m_bIsM16C65);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ConnectFindsTheInstrumentOrItsBootloader(bool bBootloader)
    {
        CDeviceStandIn standIn = StandIn.Start("photoflex-old", bBootloader);
        string strErrMsg = "";
        int nErrCode = 0;
        // StandIn.Start points the COM1 environment variable at the loopback port, so the connect
        // finds the device on COM1.
        Assert.True(Program.g_com2Dev.DEVConnect(ref strErrMsg));
        Assert.Equal("COM1", Program.g_curDevice.m_strConnectedViaPort);
        Assert.Equal(bBootloader, Program.g_curDevice.m_bBootloaderActive);
        Assert.False(Program.g_curDevice.m_bIsM16C65);
        // Identification succeeds only when the instrument program answers, not the bootloader. In
        // bootloader mode the serial number stays "".
        Assert.Equal(!bBootloader, Program.g_com2Dev.DEVIdentify(ref nErrCode, ref strErrMsg));
        Assert.Equal(bBootloader ? "" : "10000001", Program.g_curDevice.m_strSerNo);
        standIn.Stop();
    }

    [Fact]
    public void UpdateWritesThePackageTheManufacturerAndTheTime()
    {
        CDeviceStandIn standIn = StandIn.Start("photoflex");
        // The connection state is set directly instead of through DEVConnect.
        Program.g_curDevice.m_strConnectedViaPort = "COM1";
        Program.g_curDevice.m_devType = EDeviceType.DEV_PHOTOFLEX;
        Program.g_curDevice.m_bIsM16C65 = true;
        // Seconds since a fixed reference point. The time written to the device must fall within
        // 120 seconds after this.
        ulong ulBefore = (ulong)(DateTime.Now - new DateTime(2000, 1, 1)).TotalSeconds;
        Assert.True(Program.g_curUpdate.PerformSoftwareUpdate(true, EDeviceType.DEV_PHOTOFLEX, EManufacturerType.MAN_CHEMETRICS, true, false, false));
        // These are the versions the theory above expects for DEV_PHOTOFLEX with bHWNew true.
        Assert.Equal("2.15", standIn.m_strSoftVersion);
        Assert.Equal("1.07", standIn.m_strProgVersion);
        Assert.Equal("1", standIn.m_strManIndex);
        Assert.InRange(ulong.Parse(standIn.m_strTimeSet), ulBefore, ulBefore + 120);
        // The program's own device record is also updated to the written versions.
        Assert.Equal("2.15", Program.g_curDevice.m_strSoftVersion);
        Assert.Equal("1.07", Program.g_curDevice.m_strProgVersion);
        standIn.Stop();
    }
}
