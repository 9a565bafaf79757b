using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BncsStandIn;
using GarlaTix.BNCS;
using Xunit;

namespace GarlaTix.Tests
{
    /// <summary>
    /// A CSI client against the stand-in host, whose workstation number is 42.
    /// </summary>
    public class CsiTests
    {
        internal static BNCSCsi Connect(BncsHost host, string name = "client")
        {
            var csi = new BNCSCsi(name);
            csi.Connect(false);
            return csi;
        }

        internal static BncsHost Host()
        {
            BNCSCsi.Limits = new BNCSLimits();
            var host = BncsHost.Start();
            host.Workstation = 42;
            return host;
        }

        static IEnumerable<string> Sent(BncsHost host, int after) => host.Received.Skip(after).Where(r => r.Text != null).Select(r => r.Text);

        [Fact]
        public void Csi_ConnectsReportsClosingAndDisconnects()
        {
            var host = Host();
            using (var csi = new BNCSCsi("client"))
            {
                Assert.Throws<BncsNotConnectedException>(() => csi.CacheFlush());
                var states = new List<HostDriverConnectState>();
                int connected = 0, attempts = 0, closing = 0;
                csi.HostConnected += (s, e) => connected++;
                csi.HostConnectStatusChanged += (s, e) => states.Add(e.ConnectStatus);
                csi.ConnectAttempt += (s, e) => attempts = e.AttemptCount;
                csi.HostClosing += (s, e) => closing++;
                csi.Connect(true);
                Assert.Equal((1, 1, 42u), (connected, attempts, csi.WorkstationID));
                Assert.Equal(new[] { HostDriverConnectState.Connecting, HostDriverConnectState.Connected }, states.ToArray());

                csi.RegisterAsClient();
                host.Send(csi.LocalHandle, 2175, 0, 0);
                Assert.Equal((1, HostDriverConnectState.Disconnected, false), (closing, csi.NetworkStatus.ConnectState, csi.IsRegisteredAsClient));

                csi.Connect(false);
                csi.Disconnect();
                Assert.Equal(HostDriverConnectState.Disconnected, csi.NetworkStatus.ConnectState);
                Assert.Contains(host.Received, r => r.Msg == 16 && r.Handle == csi.WindowHandle);
                Assert.Throws<BncsNotConnectedException>(() => csi.Disconnect());
            }
        }

        [Fact]
        public void GetLimits_TakesTheCsiLimits()
        {
            var host = Host();
            host.MaxDevices = 500;
            host.MaxDestinations = 64;
            BNCSCsi.GetLimits();
            Assert.Equal((false, 500u, 64u, 4096u), (BNCSCsi.Limits.IsDefault, BNCSCsi.Limits.MaxDevices, BNCSCsi.Limits.MaxDestinations, BNCSCsi.Limits.MaxSources));
            BNCSCsi.Limits = new BNCSLimits();
        }

        [Fact]
        public void Logger_WritesOneLinePerEntry()
        {
            Host();
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try { BNCSCsi.GetLimits(); }
            finally { Console.SetOut(console); }
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Contains(lines, l => l.Contains("Limits/CSI/System: MaxDevices: 999"));
            Assert.Equal(7, lines.Length);
        }

        [Fact]
        public void Cache_SetQueryAndFlush()
        {
            var host = Host();
            using (var csi = Connect(host))
            {
                csi.CacheControl(CsiCache.On);
                Assert.Equal(CsiCache.On, csi.CacheQuery());
                csi.CacheControl(CsiCache.Off);
                Assert.Equal(CsiCache.Off, csi.CacheQuery());
                csi.CacheFlush();
                Assert.Contains(host.Received, r => r.Msg == 2038);
            }
        }
    }
}
