using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ASCOM.PWI4.Tests
{
    public class FocuserTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        private readonly KeptSettings _settings = new KeptSettings("AscomFocuser.cfg");
        private readonly Focuser _focuser = new Focuser();

        public void Dispose()
        {
            _focuser.Dispose();
            _standIn.Dispose();
            _settings.Dispose();
        }

        [Fact]
        public void ConnectingEnablesTheFocuser()
        {
            Assert.Contains("\"is_enabled\":false", StandIn.Get("focuser/status"));

            _focuser.Connected = true;

            Assert.True(_focuser.Connected);
            Assert.Contains("\"is_enabled\":true", StandIn.Get("focuser/status"));
        }

        [Fact]
        public void MoveReachesItsPositionAndHaltStops()
        {
            _focuser.Connected = true;

            _focuser.Move(12000);
            Assert.True(_focuser.IsMoving);
            Assert.Equal(12000, _focuser.Position);
            _focuser.Halt();

            Assert.False(_focuser.IsMoving);
            Assert.Equal(30000, _focuser.MaxStep);
        }

        [Fact]
        public void SecondFocuserHasItsOwnPortAndPosition()
        {
            _focuser.Connected = true;
            _focuser.Move(1000);
            var second = new AscomFocuser2();
            try
            {
                second.Connected = true;
                second.Move(500);

                Assert.Equal(500, second.Position);
                Assert.Contains("\"position\":500.0", StandIn.Get("focuser/status", 8221));
                Assert.Equal(1000, _focuser.Position);
            }
            finally
            {
                second.Dispose();
            }
        }

        [Fact]
        public void SetupDialogSavesTheLevelChosen()
        {
            Support.OnDialog(dialog =>
            {
                // The dialog's title is checked before the Error level is chosen, so a dialog for
                // the wrong device fails here.
                Assert.Equal("PWI4 ASCOM Focuser Setup", dialog.Text);
                dialog.Find<RadioButton>("radioButtonError").Checked = true;
                dialog.Press("OK");
            });

            _focuser.SetupDialog();

            Assert.Equal("LoggerLevel=Error", File.ReadAllText(Support.SettingsFile("AscomFocuser.cfg")).Trim());
        }
    }
}
