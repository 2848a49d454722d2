/*
 * Stand-in for DradaTo.AdapterTest.exe, which tests the tunnel's network adapter. With no tunnel
 * driver here, --test-adapter passes when the machine has a network interface that is up.
 */
using System.Net.NetworkInformation;

namespace DradaTo.Stubs;

static class AdapterTest
{
    internal static int Run(string[] args) => args is ["--test-adapter"]
        ? NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up) ? 0 : 1
        : 2;
}
