using ASCOM.PWI4;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASCOM.PWI4.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void DriversCanBeCreated()
        {
            new Focuser().Dispose();
            new AscomFocuser2().Dispose();
            new Rotator().Dispose();
            new AscomDome().Dispose();
            new CoverCalibrator().Dispose();
            new global::PWI4.ASCOM.AscomTelescope().Dispose();
        }
    }
}
