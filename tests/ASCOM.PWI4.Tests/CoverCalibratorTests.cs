using System;
using System.Reflection;
using System.Threading;
using ASCOM.DeviceInterface;
using Xunit;

namespace ASCOM.PWI4.Tests
{
    public class CoverCalibratorTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        private readonly CoverCalibrator _cover = new CoverCalibrator();

        public void Dispose()
        {
            _cover.Dispose();
            _standIn.Dispose();
        }

        [Fact]
        public void OpensClosesAndHalts()
        {
            _cover.Connected = true;
            Assert.Equal(CoverStatus.Closed, _cover.CoverState);

            _cover.OpenCover();
            Assert.Equal(CoverStatus.Moving, _cover.CoverState);
            Support.WaitUntil(() => _cover.CoverState == CoverStatus.Open);

            _standIn.Server.MoveSeconds = 2;
            _cover.CloseCover();
            Assert.Equal(CoverStatus.Moving, _cover.CoverState);
            Thread.Sleep(1000);
            _cover.HaltCover();
            Assert.Equal(CoverStatus.Unknown, _cover.CoverState);

            _cover.CloseCover();
            Support.WaitUntil(() => _cover.CoverState == CoverStatus.Closed);
            Assert.Equal(CalibratorStatus.NotPresent, _cover.CalibratorState);
        }

        [Fact]
        public void StatusValuesThatAreNoNumberKeepTheLastOne()
        {
            var client = new Pwi4MirrorCoverClient();
            // ReadMountStatusInternal is private and is found by name through reflection. If that
            // method is renamed, GetMethod returns null and Invoke fails with a
            // NullReferenceException.
            MethodInfo read = typeof(Pwi4MirrorCoverClient).GetMethod("ReadMountStatusInternal", BindingFlags.NonPublic | BindingFlags.Instance);

            read.Invoke(client, new object[] { "{\"aux1_percent_open\": 100.0, \"aux1_color_index\": 1.5}" });
            Assert.Equal(100, client.PercentOpen);
            Assert.Equal(1.5f, client.ColorIndex);
            // NaN here, and the strings "half" and "red" below, are not usable numbers.
            // PercentOpen and ColorIndex are expected to keep 100 and 1.5 from the first read.
            read.Invoke(client, new object[] { "{\"aux1_percent_open\": NaN}" });
            Assert.Equal(100, client.PercentOpen);
            read.Invoke(client, new object[] { "{\"aux1_percent_open\": \"half\", \"aux1_color_index\": \"red\"}" });
            Assert.Equal(100, client.PercentOpen);
            Assert.Equal(1.5f, client.ColorIndex);

            // The values 50 and 2 pass through as they are, and -1 in each flag field is expected
            // to read back as 1. The integer 2 for aux1_color_index is expected to come back as
            // 2f.
            read.Invoke(client, new object[] { "{\"aux1_percent_open\": 50, \"aux1_position\": 2, \"aux1_color_index\": 2, \"aux1_is_absent\": -1, \"aux1_is_moving\": -1, "
                + "\"aux1_is_closed\": -1, \"aux1_is_opened\": -1, \"aux1_is_connected\": -1}" });
            Assert.Equal(new[] { 50, 2, 1, 1, 1, 1, 1 }, new[] { client.PercentOpen, client.Position, client.IsShutterAbsent, client.IsMoving, client.IsClosed, client.IsOpened, client.IsShutterConnected });
            Assert.Equal(2f, client.ColorIndex);
        }
    }
}
