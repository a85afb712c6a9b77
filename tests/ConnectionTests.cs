/*
 * xUnit tests that run CConnection against a CDeviceStandIn started by StandIn.Start in each test
 * and reached as port "COM1"; each test stops its instance at the end. The instance's fields are
 * public and shared with its serving thread, so tests also set or read them directly to steer the
 * instrument or to check what a command changed.
 */
using System;
using System.IO;
using DeviceStandIn;
using ValvaNia;
using Xunit;

public class ConnectionTests
{
    private CConnection m_connection = new CConnection();

    private static CDeviceIdentity OnCOM1()
    {
        CDeviceIdentity device = new CDeviceIdentity();
        device.m_strConnectedViaPort = "COM1";
        return device;
    }

    /// <summary>
    /// Identifies whatever answers on COM1, and fails the test with the error code and message if
    /// that does not succeed.
    /// </summary>
    private CDeviceIdentity Identify()
    {
        CDeviceIdentity device = OnCOM1();
        int nErrCode = 0;
        string strErrMsg = "";
        Assert.True(m_connection.DEVIdentify(ref device, ref nErrCode, ref strErrMsg), nErrCode + " " + strErrMsg);
        return device;
    }

    [Fact]
    public void DetectFindsTheInstrumentAndNothingOnAPortWithoutSetting()
    {
        CDeviceStandIn standIn = StandIn.Start("photoflex");
        Assert.True(m_connection.DEVDetect("COM1", 4800));
        // Expects no answer on COM19, which has no instrument behind it in these tests.
        Assert.False(m_connection.DEVDetect("COM19", 4800));
        standIn.Stop();
    }

    /// <summary>
    /// Every kind is expected to report software version 2.10; the expected serial number, program
    /// version and manufacturer vary by kind, with an empty string where a kind reports none.
    /// </summary>
    [Theory]
    [InlineData("photoflex", EDeviceType.DEV_PHOTOFLEX, "pHotoFlex STD", "12500001", "1.02")]
    [InlineData("photoflex-turb", EDeviceType.DEV_PHOTOFLEX_TURB, "pHotoFlex Turb", "12500001", "1.02")]
    [InlineData("turb430ir", EDeviceType.DEV_TURB_430_IR, "Turb 430 IR", "12500001", "")]
    [InlineData("photolab", EDeviceType.DEV_PHOTOLAB, "PhotoLab S12", "", "")]
    public void IdentifyTellsTheKindOfInstrument(string strKind, EDeviceType devType, string strName, string strSerNo, string strProgVersion)
    {
        CDeviceStandIn standIn = StandIn.Start(strKind);
        CDeviceIdentity device = Identify();
        Assert.Equal(devType, device.m_devType);
        Assert.Equal(strName, device.m_strName);
        Assert.Equal(strSerNo, device.m_strSerNo);
        Assert.Equal("2.10", device.m_strSoftVersion);
        Assert.Equal(strProgVersion, device.m_strProgVersion);
        Assert.Equal(strKind == "photolab" ? EManufacturerType.MAN_UNKNOWN : EManufacturerType.MAN_QUALAREL, device.m_manType);
        standIn.Stop();
    }

    [Fact]
    public void IdentifyGivesTheRawAnswerWhenTheInstrumentDoesNotEnterTheSession()
    {
        // Started in bootloader mode, the instance answers "?" to every normal command, so
        // DEVIdentify must fail with error code -23 and pass that raw answer on as the message.
        CDeviceStandIn standIn = StandIn.Start("photoflex", true);
        CDeviceIdentity device = OnCOM1();
        int nErrCode = 0;
        string strErrMsg = "";
        Assert.False(m_connection.DEVIdentify(ref device, ref nErrCode, ref strErrMsg));
        Assert.Equal(-23, nErrCode);
        Assert.Equal("?", strErrMsg.Trim());
        standIn.Stop();
    }

    [Theory]
    [InlineData("photoflex", true)]
    [InlineData("photoflex-old", false)]
    public void BootloaderIsFoundAndTellsItsCPU(string strKind, bool bIsM16C65)
    {
        CDeviceStandIn standIn = StandIn.Start(strKind, true);
        // Starts as the opposite of the expected value, so the last assert proves that
        // DEVGetBootloaderCPU wrote it.
        bool bCPU = !bIsM16C65;
        Assert.True(m_connection.DEVIsBootloaderActive("COM1"));
        Assert.True(m_connection.DEVGetBootloaderCPU(ref bCPU, "COM1"));
        Assert.Equal(bIsM16C65, bCPU);
        // Flipping the flag on the live instance takes effect on the next command, so the same
        // port must now report no bootloader.
        standIn.m_bBootloader = false;
        Assert.False(m_connection.DEVIsBootloaderActive("COM1"));
        standIn.Stop();
    }

    [Fact]
    public void ProgramWritesTheImageThatTheInstrumentThenRuns()
    {
        CDeviceStandIn standIn = StandIn.Start("photoflex");
        int nLast_Pc = 0;
        // The last progress value must be 100, and a later identify must report the version
        // carried in the programmed image file instead of the 2.10 the instance started with.
        Assert.True(m_connection.DEVProgram("COM1", 4800, Path.Combine(StandIn.PackageDir, "pHotoFlex.mot"), false, delegate (int nProgr_Pc) { nLast_Pc = nProgr_Pc; }));
        Assert.Equal(100, nLast_Pc);
        Assert.Equal("2.15", Identify().m_strSoftVersion);
        // A file that does not exist must make DEVProgram return false.
        Assert.False(m_connection.DEVProgram("COM1", 4800, Path.Combine(StandIn.PackageDir, "missing.mot"), false, delegate (int nProgr_Pc) { }));
        standIn.Stop();
    }

    [Fact]
    public void EEPWriterTakesTheRunningImagesVersion()
    {
        CDeviceStandIn standIn = StandIn.Start("photoflex");
        // Changed on the instance before the call, so the program version it ends with can only
        // have been copied from this value.
        standIn.m_strSoftVersion = "1.07";
        Assert.True(m_connection.DEVStartEEPWriter("COM1", 4800));
        Assert.Equal("1.07", standIn.m_strProgVersion);
        standIn.Stop();
    }

    [Theory]
    [InlineData("photoflex", EDeviceType.DEV_PHOTOFLEX, "1.02")]
    [InlineData("photolab", EDeviceType.DEV_PHOTOLAB, "")]
    public void SetDateTimeSendsTheTimeAndReadsTheVersionsBack(string strKind, EDeviceType devType, string strProgVersion)
    {
        CDeviceStandIn standIn = StandIn.Start(strKind);
        DateTime setTime = new DateTime(2026, 12, 14, 8, 5, 3);
        string strSoftVersion = "";
        // Begins as "x", so the check shows that the call overwrote it, even where the expected
        // value is an empty string.
        string strProg = "x";
        Assert.True(m_connection.DEVSetDateTime(ref strSoftVersion, ref strProg, devType, "COM1", 4800, setTime));
        // One type expects day.month.two-digit year,hours:minutes:seconds text and the other a
        // plain number, each checked as the instance stored it.
        Assert.Equal(devType == EDeviceType.DEV_PHOTOLAB ? "14.12.26,08:05:03" : "850550703", standIn.m_strTimeSet);
        Assert.Equal("2.10", strSoftVersion);
        Assert.Equal(strProgVersion, strProg);
        standIn.Stop();
    }

    [Fact]
    public void SetManufacturerIsReadBackByIdentify()
    {
        CDeviceStandIn standIn = StandIn.Start("photoflex");
        Assert.True(m_connection.DEVSetManufacturer("COM1", 4800, EManufacturerType.MAN_YSI));
        // A fresh identify must read back the manufacturer just written.
        Assert.Equal(EManufacturerType.MAN_YSI, Identify().m_manType);
        standIn.Stop();
    }

    [Theory]
    [InlineData("2.15", 215)]
    [InlineData("2", 0)]
    [InlineData("2.1.3", 0)]
    [InlineData("a.b", 0)]
    public void SoftVersionPacksMajorAndMinor(string strSoftVersion, int nVersion)
    {
        CDeviceIdentity device = new CDeviceIdentity();
        device.m_strSoftVersion = strSoftVersion;
        // Only a pair of numbers joined by one dot gives a nonzero value here ("2.15" gives 215);
        // a single part, three parts or letters give 0.
        Assert.Equal(nVersion, device.SoftVersion);
    }
}
