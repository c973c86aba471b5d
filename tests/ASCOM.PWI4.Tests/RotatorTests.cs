/*
 * Runs the Rotator driver against the Pwi4Server that StandIn starts in this process. xUnit builds
 * a new instance of this class for each test, so each test gets its own server, settings snapshot
 * and rotator, and Dispose tears them down in that order. One test skips the driver and points
 * Pwi4Comm at a bare HttpListener, to check how a canned status body is parsed. The setup dialog
 * tests drive the modal form through Support.OnDialog and check what lands in AscomRotator.cfg.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ASCOM.PWI4.Tests
{
    public class RotatorTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        /// <summary>
        /// Field initializers run in order, so the cfg snapshot is taken before the Rotator is
        /// built and before any test writes the file.
        /// </summary>
        private readonly KeptSettings _settings = new KeptSettings("AscomRotator.cfg");
        private readonly Rotator _rotator = new Rotator();

        public void Dispose()
        {
            _rotator.Dispose();
            _standIn.Dispose();
            _settings.Dispose();
        }

        [Fact]
        public void MovesAbsoluteAndRelativeAndHalts()
        {
            _rotator.Connected = true;

            _rotator.MoveAbsolute(30);
            // With the server's one-second moves, IsMoving is still true right after MoveAbsolute
            // returns.
            Assert.True(_rotator.IsMoving);
            Assert.Equal(30, _rotator.Position, 3);
            _rotator.Move(10);
            Assert.Equal(40, _rotator.Position, 3);
            // Move is relative: 30 + 10 reads back as 40, yet the test expects TargetPosition to
            // keep the absolute target, 30.
            Assert.Equal(30, _rotator.TargetPosition);
            _rotator.Halt();

            Assert.False(_rotator.IsMoving);
        }

        [Fact]
        public void AStateObjectReportsItsSlewing()
        {
            var listener = new HttpListener();
            // Port 8229 is kept apart from the StandIn ports, so this listener alone answers the
            // request.
            listener.Prefixes.Add("http://localhost:8229/");
            listener.Start();
            var answer = new System.Threading.Thread(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("{\"is_connected\": true, \"rotator\": {\"mech_position_degs\": 1.0, \"field_angle_degs\": 1.0}, \"state\": {\"is_slewing\": true}}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            answer.Start();

            AscomRotatorStatus status = new Pwi4Comm(new Logger("ASCOM Rotator Log")) { ServerUrlBase = "http://localhost:8229/" }.GetRotatorStatus();
            // Joined before Close so the reply is fully written before the listener stops.
            answer.Join();
            listener.Close();

            // The test expects IsSlewing to come from state.is_slewing and
            // IsPwi4ConnectedToRotator from is_connected.
            Assert.True(status.IsSlewing);
            Assert.True(status.IsPwi4ConnectedToRotator);
        }

        [Fact]
        public void ReversedPositionReadsTheFieldAngleMirrored()
        {
            _rotator.Connected = true;
            _rotator.MoveAbsolute(30);

            _rotator.Reverse = true;

            // With Reverse on, the field angle of 30 reads as 360 − 30 = 330.
            Assert.Equal(330, _rotator.Position, 3);
        }

        [Fact]
        public void SetupDialogSavesTheSliderLevel()
        {
            // Registered before SetupDialog, because SetupDialog blocks until the modal form
            // closes; the handler runs on the next Application.Idle that finds the form.
            Support.OnDialog(dialog =>
            {
                dialog.Find<TrackBar>("tsLogLevel").Value = 1;
                dialog.Press("OK");
            });

            _rotator.SetupDialog();

            Assert.Equal("LoggerLevel=Debug", File.ReadAllText(Support.SettingsFile("AscomRotator.cfg")).Trim());
        }

        [Fact]
        public void UnknownSavedLevelReadsAsInfoAndCancelSavesNothing()
        {
            Support.WriteSettings("AscomRotator.cfg", "LoggerLevel=Verbose");
            var rotator = new Rotator();
            // Starts at Error so that, if no dialog ever appeared, the Info assertion would fail.
            LoggerLevel shown = LoggerLevel.Error;
            Support.OnDialog(dialog =>
            {
                // The saved "Verbose" is not one of the five levels, and the test expects the form
                // to show Info.
                shown = ((AscomRotatorSetupDialog)dialog).LoggerLevel;
                dialog.Find<TrackBar>("tsLogLevel").Value = 4;
                dialog.Press("Cancel");
            });

            rotator.SetupDialog();
            rotator.Dispose();

            Assert.Equal(LoggerLevel.Info, shown);
            Assert.Equal("LoggerLevel=Verbose", File.ReadAllText(Support.SettingsFile("AscomRotator.cfg")));
        }

        [Fact]
        public void SliderMapsEachLevelBothWays()
        {
            // Array index equals slider position: Trace 0, Debug 1, Info 2, Warning 3, Error 4.
            var levels = new[] { LoggerLevel.Trace, LoggerLevel.Debug, LoggerLevel.Info, LoggerLevel.Warning, LoggerLevel.Error };
            using (var dialog = new AscomRotatorSetupDialog())
            {
                for (int position = 0; position < levels.Length; position++)
                {
                    dialog.LoggerLevel = levels[position];
                    Assert.Equal(position, dialog.Find<TrackBar>("tsLogLevel").Value);
                }
            }
            using (var dialog = new AscomRotatorSetupDialog())
            {
                Support.OnDialog(shown =>
                {
                    // Position 3 must map back to Warning once OK closes the form.
                    shown.Find<TrackBar>("tsLogLevel").Value = 3;
                    shown.Press("OK");
                });

                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.Equal(LoggerLevel.Warning, dialog.LoggerLevel);
            }
        }
    }
}
