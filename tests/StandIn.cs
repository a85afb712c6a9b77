using System;
using DeviceStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the stand-in instrument on a free loopback port and points COM1 at it.
/// </summary>
static class StandIn
{
    public static CDeviceStandIn Start(string strKind, bool bBootloader = false)
    {
        CDeviceStandIn device = new CDeviceStandIn(strKind, bBootloader);
        Environment.SetEnvironmentVariable("COM1", "127.0.0.1:" + device.Start(0));
        return device;
    }

    public static string PackageDir
    {
        get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "package"); }
    }
}
