/*
 * Runs AscomTelescope against the in-process Pwi4Server, whose moves last one second unless a test
 * changes MoveSeconds. Each test gets a new telescope that is built and connected only after
 * AscomTelescope.cfg is deleted, so it starts from default settings; KeptSettings puts the user's
 * file back afterwards. Most checks go through the driver, while StandIn.Send and StandIn.Get
 * reach the server directly over its line protocol on port 9220 and its HTTP status on port 8220.
 * Values the driver reads back after a move are polled with Support.WaitUntil, which fails after
 * five seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ASCOM.DeviceInterface;
using global::PWI4.ASCOM;
using Xunit;

namespace ASCOM.PWI4.Tests
{
    public class TelescopeTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        private readonly KeptSettings _settings = new KeptSettings("AscomTelescope.cfg");
        private readonly AscomTelescope _telescope;

        public TelescopeTests()
        {
            File.Delete(Support.SettingsFile("AscomTelescope.cfg"));
            _telescope = new AscomTelescope();
            _telescope.Connected = true;
        }

        public void Dispose()
        {
            // Disconnects before Dispose, so the next test reconnects to a new server on the same
            // fixed ports.
            _telescope.Connected = false;
            _telescope.Dispose();
            _standIn.Dispose();
            _settings.Dispose();
        }

        [Fact]
        public void ConnectReadsThePointing()
        {
            // Sends "gotoaltaz", "45" and "123" as three lines of one command: altitude 45,
            // azimuth 123.
            Assert.Equal("OK", StandIn.Send("gotoaltaz", "45", "123"));
            // The driver's reading trails the server's move, so the test polls instead of reading
            // at once.
            Support.WaitUntil(() => _telescope.Azimuth == 123);

            Assert.Equal(45, _telescope.Altitude);
            Assert.Equal(0, _telescope.RightAscension);
            // 35 is the latitude the test expects the server to report.
            Assert.Equal(35, _telescope.SiteLatitude);
            Assert.InRange(_telescope.SiderealTime, 0, 24);
            Assert.Equal(AlignmentModes.algAltAz, _telescope.AlignmentMode);
        }

        [Fact]
        public void SlewsToCoordinatesAndToTheTarget()
        {
            // The synchronous slew returns with the position already at the target; the async form
            // below returns at once with Slewing true.
            _telescope.SlewToCoordinates(5.5, 20);
            Assert.Equal(5.5, _telescope.RightAscension);
            Assert.Equal(20, _telescope.Declination);

            _telescope.TargetRightAscension = 7;
            _telescope.TargetDeclination = -10;
            _telescope.SlewToTargetAsync();
            Assert.True(_telescope.Slewing);
            Support.WaitUntil(() => !_telescope.Slewing);

            // Compared to nine decimal places, since the position arrives through the server's
            // move as a double.
            Assert.Equal(7, _telescope.RightAscension, 9);
            Assert.Equal(-10, _telescope.Declination, 9);
        }

        [Fact]
        public void SlewsToAltAz()
        {
            // Argument order is azimuth then altitude, as the asserts below show.
            _telescope.SlewToAltAz(120, 45);

            Assert.Equal(120, _telescope.Azimuth);
            Assert.Equal(45, _telescope.Altitude);
        }

        [Fact]
        public void AbortEndsTheSlew()
        {
            // A 30-second move keeps the slew running; the wait below lets the server report
            // mount.is_slewing as "1", so the abort interrupts a real move.
            _standIn.Server.MoveSeconds = 30;
            _telescope.SlewToCoordinatesAsync(3, 10);
            Support.WaitUntil(() => _telescope.CommandString("mount.is_slewing", false) == "1");

            _telescope.AbortSlew();

            Support.WaitUntil(() => !_telescope.Slewing);
        }

        [Fact]
        public void TrackingTurnsOnAndOff()
        {
            _telescope.Tracking = true;
            Support.WaitUntil(() => _telescope.Tracking);

            _telescope.Tracking = false;
            Support.WaitUntil(() => !_telescope.Tracking);

            _telescope.Tracking = true;
            // The test expects tracking to be on after an async coordinate slew.
            _telescope.SlewToCoordinatesAsync(3, 10);
            Support.WaitUntil(() => _telescope.Tracking);
        }

        [Fact]
        public void RateOffsetsReachPwi4WithTheDriveRateOffset()
        {
            // Parsed with the invariant culture, so a decimal point is read the same under any
            // locale.
            Func<string, double> read = key => double.Parse(_telescope.CommandString(key, false), System.Globalization.CultureInfo.InvariantCulture);
            _telescope.RightAscensionRate = 1.0;
            _telescope.DeclinationRate = 2.5;
            Support.WaitUntil(() => read("mount.dec_rate_arcsec_per_sec") == 2.5);
            // An RA rate of 1.0 is expected to reach the server as 15.0411 arcsec per second,
            // while the declination rate of 2.5 arrives unchanged.
            Assert.Equal(15.0411, read("mount.ra_rate_arcsec_per_sec"), 4);

            _telescope.TrackingRate = DriveRates.driveLunar;

            // 15.2 lies between the sidereal 15.0411 and the lunar 15.0411 + 0.356 = 15.3971, so
            // this waits for the lunar offset to be added.
            Support.WaitUntil(() => read("mount.ra_rate_arcsec_per_sec") > 15.2);
            Assert.Equal(15.0411 + 0.356, read("mount.ra_rate_arcsec_per_sec"), 4);
        }

        [Fact]
        public void PulseGuideNorthMovesTheDeclination()
        {
            double before = _telescope.Declination;

            _telescope.PulseGuide(GuideDirections.guideNorth, 1000);

            Assert.True(_telescope.IsPulseGuiding);
            Support.WaitUntil(() => _telescope.Declination != before);
            // A one-second north pulse is expected to add 7.5 arcsec, that is 7.5 / 3600 ≈
            // 0.0020833 degrees of declination.
            Assert.Equal(before + 7.5 / 3600, _telescope.Declination, 9);
        }

        [Fact]
        public void ParksWhereSetAndUnparks()
        {
            _telescope.SlewToAltAz(200, 30);
            // Stores the current 200/30 as the park position, so Park later returns there from
            // 100/10.
            _telescope.SetPark();
            _telescope.SlewToAltAz(100, 10);

            _telescope.Park();

            Assert.True(_telescope.AtPark);
            Assert.Equal(200, _telescope.Azimuth);
            Assert.Equal(30, _telescope.Altitude);
            _telescope.Unpark();
            Assert.False(_telescope.AtPark);
        }

        [Fact]
        public void AnActionThatTimedOutDoesNotAnswerForTheNext()
        {
            // The connection is dropped before the failing action runs on the static action
            // thread. Afterwards, park must still land on 200, so the failed action's result is
            // not read by a later command.
            _telescope.Connected = false;
            Assert.Throws<Exception>(() => AscomTelescope.PerformActionOnThread((reader, writer) => { throw new Exception("stale"); }));
            _telescope.Connected = true;

            _telescope.SlewToAltAz(200, 30);
            _telescope.SetPark();
            _telescope.Park();

            Assert.Equal(200, _telescope.Azimuth);
        }

        [Fact]
        public void FindsHome()
        {
            _telescope.SlewToAltAz(50, 20);

            _telescope.FindHome();

            Assert.True(_telescope.AtHome);
            // The raw mount/status JSON must show axis 0 enabled after homing.
            Assert.Contains("\"axis0\":{\"is_enabled\":true", StandIn.Get("mount/status"));
            _telescope.SlewToAltAz(10, 10);
            // Moving away from home must clear AtHome.
            Assert.False(_telescope.AtHome);
        }

        [Fact]
        public void CommandStringReadsAStatusKey()
        {
            Assert.Equal("0", _telescope.CommandString("mount.geometry", false));
            // An unknown status key is expected to give an empty string, not an exception.
            Assert.Equal("", _telescope.CommandString("no.such.key", false));
        }

        [Fact]
        public void SetupDialogSavesAndTheNextDriverReadsIt()
        {
            Support.OnDialog(dialog =>
            {
                var form = (AscomTelescopeSetupDialog)dialog;
                dialog.Find<TrackBar>("tsLogLevel").Value = 1;
                // These values differ from the defaults of a freshly deleted cfg, so reading them
                // back proves they were saved.
                form.LogRateLimitingEnabled = false;
                form.RateLimitMessagesPerTimeslice = 7;
                form.RateLimitTimesliceSeconds = 2.5;
                form.ResetRatesOnAbortSlew = false;
                dialog.Press("OK");
            });
            _telescope.SetupDialog();
            // The cfg key is RateLimitMaxEventsPerTimeslice, although the form property is named
            // RateLimitMessagesPerTimeslice.
            Assert.Contains("RateLimitMaxEventsPerTimeslice=7", File.ReadAllText(Support.SettingsFile("AscomTelescope.cfg")));

            var next = new AscomTelescope();
            AscomTelescopeSetupDialog shown = null;
            Support.OnDialog(dialog =>
            {
                shown = (AscomTelescopeSetupDialog)dialog;
                // Cancel, so the second driver only shows what it read and writes nothing.
                dialog.Press("Cancel");
            });
            next.SetupDialog();
            next.Dispose();

            Assert.Equal(LoggerLevel.Debug, shown.LoggerLevel);
            Assert.False(shown.LogRateLimitingEnabled);
            Assert.Equal(7, shown.RateLimitMessagesPerTimeslice);
            Assert.Equal(2.5, shown.RateLimitTimesliceSeconds);
            Assert.False(shown.ResetRatesOnAbortSlew);
            // Left untouched in the first dialog, so it keeps its default, true.
            Assert.True(shown.ResetRatesOnTrackingOff);
        }

        [Fact]
        public void CachedRatesResetOnAbortTrackingOffAndTheSecondSlew()
        {
            // These resets use the defaults left by the cfg deleted in the constructor.
            _telescope.RightAscensionRate = 1;
            _telescope.AbortSlew();
            Assert.Equal(0, _telescope.RightAscensionRate);

            _telescope.DeclinationRate = 2;
            _telescope.Tracking = false;
            Assert.Equal(0, _telescope.DeclinationRate);

            _telescope.RightAscensionRate = 1;
            _telescope.SlewToCoordinatesAsync(1, 1);
            Assert.Equal(1, _telescope.RightAscensionRate);
            _telescope.SlewToCoordinatesAsync(2, 2);
            // The first async slew keeps the cached RA rate of 1; the test expects only the second
            // slew to clear it to 0.
            Assert.Equal(0, _telescope.RightAscensionRate);
        }

        [Fact]
        public void TargetsAndAltAzOutOfRangeAreRefused()
        {
            // Reading the target declination before any is set is refused with
            // InvalidOperationException.
            Assert.Throws<ASCOM.InvalidOperationException>(() => _telescope.TargetDeclination);
            // RA 24 is refused, along with declination −90.5, RA −1, azimuth 361 and altitude 91
            // below.
            Assert.Throws<InvalidValueException>(() => _telescope.TargetRightAscension = 24);
            Assert.Throws<InvalidValueException>(() => _telescope.TargetDeclination = -90.5);
            Assert.Throws<InvalidValueException>(() => _telescope.SlewToCoordinatesAsync(-1, 0));
            Assert.Throws<InvalidValueException>(() => _telescope.SlewToAltAzAsync(361, 0));
            Assert.Throws<InvalidValueException>(() => _telescope.SlewToAltAzAsync(0, 91));
        }
    }
}
