/*
 * Checks how the ASCOM device classes handle connection state. The first test creates no StandIn,
 * so setting Connected on each of the four devices is expected to throw DriverException and leave
 * every one of them disconnected. The second test runs inside a StandIn scope and expects
 * NotConnectedException from members used before a connect. Each test disposes its devices itself,
 * since the class has no Dispose of its own.
 */
using System;
using global::PWI4.ASCOM;
using Xunit;

namespace ASCOM.PWI4.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectingWithoutPwi4GivesDriverException()
        {
            var focuser = new Focuser();
            var rotator = new Rotator();
            var dome = new AscomDome();
            var cover = new CoverCalibrator();

            Assert.Throws<DriverException>(() => focuser.Connected = true);
            Assert.Throws<DriverException>(() => rotator.Connected = true);
            Assert.Throws<DriverException>(() => dome.Connected = true);
            Assert.Throws<DriverException>(() => cover.Connected = true);

            Assert.False(focuser.Connected || rotator.Connected || dome.Connected || cover.Connected);
            focuser.Dispose();
            rotator.Dispose();
            dome.Dispose();
            cover.Dispose();
        }

        [Fact]
        public void CallsWhileDisconnectedGiveNotConnectedException()
        {
            using (new StandIn())
            {
                var focuser = new Focuser();
                var rotator = new Rotator();
                var dome = new AscomDome();
                var telescope = new AscomTelescope();
                // The telescope is connected and then disconnected, so its RightAscension check
                // covers the state after a disconnect, while the other three devices were never
                // connected.
                telescope.Connected = true;
                telescope.Connected = false;

                Assert.Throws<NotConnectedException>(() => focuser.Position);
                Assert.Throws<NotConnectedException>(() => rotator.Position);
                Assert.Throws<NotConnectedException>(() => dome.AbortSlew());
                Assert.Throws<NotConnectedException>(() => telescope.RightAscension);
                focuser.Dispose();
                rotator.Dispose();
                dome.Dispose();
                telescope.Dispose();
            }
        }
    }
}
