using System;
using System.IO;
using System.Windows.Forms;
using ASCOM.DeviceInterface;
using Xunit;

namespace ASCOM.PWI4.Tests
{
    public class DomeTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        private readonly KeptSettings _settings = new KeptSettings("AscomDome.cfg");
        private readonly AscomDome _dome = new AscomDome();

        public void Dispose()
        {
            _dome.Dispose();
            _standIn.Dispose();
            _settings.Dispose();
        }

        [Fact]
        public void ConnectingConnectsTheDomeAndFollowsTheMount()
        {
            _dome.Connected = true;

            string status = StandIn.Get("dome/status");
            Assert.Contains("\"is_connected\":true", status);
            Assert.Contains("\"is_rotation_enabled\":true", status);
            Assert.Contains("\"is_following_mount\":true", status);
        }

        [Fact]
        public void SlavedFollowsTheMountAzimuthAndCanBeTurnedOff()
        {
            _dome.Connected = true;
            Assert.Equal("OK", StandIn.Send("gotoaltaz", "45", "123"));

            Assert.True(_dome.Slaved);
            Assert.Equal(123, _dome.Azimuth, 6);
            _dome.Slaved = false;
            Assert.False(_dome.Slaved);
            _dome.Slaved = true;
            Assert.True(_dome.Slaved);
        }

        [Fact]
        public void ShutterOpensAndCloses()
        {
            _dome.Connected = true;
            Assert.Equal(ShutterState.shutterClosed, _dome.ShutterStatus);

            _dome.OpenShutter();
            Assert.Equal(ShutterState.shutterOpening, _dome.ShutterStatus);
            Assert.True(_dome.Slewing);
            Support.WaitUntil(() => _dome.ShutterStatus == ShutterState.shutterOpen);
            Assert.Equal(90, _dome.Altitude);

            _dome.CloseShutter();
            Assert.Equal(ShutterState.shutterClosing, _dome.ShutterStatus);
            Support.WaitUntil(() => _dome.ShutterStatus == ShutterState.shutterClosed);
            Assert.Equal(0, _dome.Altitude);
        }

        [Fact]
        public void AbortStopsAndDisablesTheShutter()
        {
            _standIn.Server.MoveSeconds = 5;
            _dome.Connected = true;
            _dome.OpenShutter();

            _dome.AbortSlew();

            Assert.False(_dome.Slewing);
            Assert.Equal(ShutterState.shutterError, _dome.ShutterStatus);
            Assert.Contains("\"is_shutter_enabled\":false", StandIn.Get("dome/status"));

            _standIn.Server.MoveSeconds = 1;
            _dome.OpenShutter();
            Support.WaitUntil(() => StandIn.Get("dome/status").Contains("\"is_shutter_open\":true"));
            _dome.AbortSlew();
            Assert.Equal(ShutterState.shutterOpen, _dome.ShutterStatus);
        }

        [Fact]
        public void SetupDialogSavesTheLevelChosen()
        {
            // The callback checks radioButtonTrace and presses OK. The cfg file is then expected
            // to hold exactly LoggerLevel=Trace.
            Support.OnDialog(dialog =>
            {
                dialog.Find<RadioButton>("radioButtonTrace").Checked = true;
                dialog.Press("OK");
            });

            _dome.SetupDialog();

            Assert.Equal("LoggerLevel=Trace", File.ReadAllText(Support.SettingsFile("AscomDome.cfg")).Trim());
        }

        [Fact]
        public void DialogCollapsesLevelsOntoItsThreeButtons()
        {
            using (var dialog = new AscomDomeSetupDialog())
            {
                // Only three levels survive a round trip through the dialog: Error stays Error,
                // Warning reads back as Info, and Debug reads back as Trace.
                dialog.LoggerLevel = LoggerLevel.Error;
                Assert.Equal(LoggerLevel.Error, dialog.LoggerLevel);
                dialog.LoggerLevel = LoggerLevel.Warning;
                Assert.Equal(LoggerLevel.Info, dialog.LoggerLevel);
                dialog.LoggerLevel = LoggerLevel.Debug;
                Assert.Equal(LoggerLevel.Trace, dialog.LoggerLevel);
            }
        }

        [Fact]
        public void EuclideanModulusLiesBetweenZeroAndTheDivisor()
        {
            // Unlike C#'s %, which gives -30 for -30 % 360, the result is brought into 0 to 360,
            // giving 330.
            Assert.Equal(330, AscomDome.EuclideanModulus(-30, 360));
            Assert.Equal(10, AscomDome.EuclideanModulus(370, 360));
            // The result takes the divisor's sign, so 30 with -360 gives -330, and a divisor of 0
            // gives NaN.
            Assert.Equal(-330, AscomDome.EuclideanModulus(30, -360));
            Assert.True(double.IsNaN(AscomDome.EuclideanModulus(30, 0)));
        }
    }
}
