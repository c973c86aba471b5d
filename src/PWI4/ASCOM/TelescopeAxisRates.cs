/*
 * Supplies COM-visible rate collections for a telescope driver: AxisRates holds the move-axis rate
 * ranges for one axis, and TrackingRates holds the supported drive rates. Both wrap an array fixed
 * in an internal constructor and offer Count, enumeration and a 1-based indexer. Each of the three
 * axes gets an empty array, so Count is 0 and enumeration yields nothing.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;

namespace PWI4.ASCOM
{
    [Guid("BC80DFAC-A238-4DF8-B099-957476454760")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public partial class Rate : IRate
    {
        private double _maximum = default(double);
        private double _minimum = default(double);

        /// <summary>
        /// Arguments come minimum first, then maximum.
        /// </summary>
        internal Rate(double minimum, double maximum)
        {
            _maximum = maximum;
            _minimum = minimum;
        }
    }

    [Guid("ABB41EF1-7E13-4337-A1A9-3650A1F2B2B8")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class AxisRates : IAxisRates, IEnumerable
    {
        private TelescopeAxes _axis;
        private readonly Rate[] _rates;

        internal AxisRates(TelescopeAxes axis)
        {
            _axis = axis;
            // Primary, secondary and tertiary each get an empty Rate array.
            switch (axis)
            {
                case TelescopeAxes.axisPrimary:
                    _rates = new Rate[0];
                    break;
                case TelescopeAxes.axisSecondary:
                    _rates = new Rate[0];
                    break;
                case TelescopeAxes.axisTertiary:
                    _rates = new Rate[0];
                    break;
            }
        }

        public int Count
        {
            get
            {
                return _rates.Length;
            }
        }

        public void Dispose()
        {
        }

        public IEnumerator GetEnumerator()
        {
            return _rates.GetEnumerator();
        }

        /// <summary>
        /// Index 1 reads _rates[0]; with an empty array any index throws IndexOutOfRangeException.
        /// </summary>
        public IRate this[int index]  // Must be 1 based
        {
            get { return (_rates[index - 1]); }
        }
    }

    [Guid("E614A2A0-3B0E-4C80-813E-046714C93FB1")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class TrackingRates : ITrackingRates, IEnumerable
    {
        private readonly DriveRates[] _trackingRates;

        internal TrackingRates()
        {
            // Four rates in this order, so this[1] is driveSidereal and this[4] is driveKing.
            _trackingRates = new DriveRates[]{DriveRates.driveSidereal, DriveRates.driveLunar, DriveRates.driveSolar, DriveRates.driveKing};
        }

        public int Count
        {
            get { return _trackingRates.Length; }
        }

        public IEnumerator GetEnumerator()
        {
            return _trackingRates.GetEnumerator();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Subtracts one for the array, so 0 or 5 throws IndexOutOfRangeException.
        /// </summary>
        public DriveRates this[int index]  // Must be 1 based
        {
            get { return (_trackingRates[index - 1]); }
        }
    }

}
