using System;

namespace PWLib.Maths
{
    public static class MathUtil
    {
        /// <summary>
        /// Rounds to the nearest integer, halves away from zero.
        /// </summary>
        public static int RoundInt(double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Wraps a value into [min, max), for example 370 into [0, 360) gives 10.
        /// </summary>
        public static double Rerange(double value, double min, double max)
        {
            double range = max - min;
            double result = (value - min) % range;
            if (result < 0)
            {
                result += range;
            }
            result += min;
            // Adding the range to a tiny negative remainder can round up to max itself.
            return result >= max ? min : result;
        }

        public static double ArcsecToDegs(double arcsec)
        {
            return arcsec / 3600.0;
        }
    }

    /// <summary>
    /// An angle, read out in the unit wanted.
    /// </summary>
    public struct Angle
    {
        private readonly double _rads;

        private Angle(double rads)
        {
            _rads = rads;
        }

        public static Angle FromRads(double rads)
        {
            return new Angle(rads);
        }

        public double Degs { get { return _rads * 180.0 / Math.PI; } }

        public double Hours { get { return _rads * 12.0 / Math.PI; } }
    }
}
