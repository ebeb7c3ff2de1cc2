/*
 * Test helper: a stand-in register on a free loopback port and a Device opened on it.
 */
using System;
using BrataFen.Configuration;
using DeviceStandIn;

namespace BrataFen.Tests
{
    internal sealed class StandIn : IDisposable
    {
        public StandIn()
        {
            Server = new StandInServer(0);
            Device = new Device(new ConnectionOptions { Type = ConnectionType.Network, Path = $"127.0.0.1:{Server.Port}", ConnectionTimeout = 5000 });
            Device.Open();
        }

        public StandInServer Server { get; }

        public Device Device { get; }

        public void Dispose()
        {
            Device.Dispose();
            Server.Dispose();
        }
    }
}
