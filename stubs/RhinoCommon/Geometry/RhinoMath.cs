// Stand-in for RhinoCommon (Rhino 8) geometry: RhinoMath and UnitSystem, written for this project's callers.
using System;

namespace Rhino
{
    /// <summary>Length units of a model.</summary>
    public enum UnitSystem
    {
        None = 0,
        Angstroms = 12,
        Nanometers = 13,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Decimeters = 14,
        Meters = 4,
        Dekameters = 15,
        Hectometers = 16,
        Kilometers = 5,
        Megameters = 17,
        Gigameters = 18,
        Microinches = 6,
        Mils = 7,
        Inches = 8,
        Feet = 9,
        Yards = 19,
        Miles = 10,
        NauticalMiles = 20,
        AstronomicalUnits = 21,
        LightYears = 22,
        Parsecs = 23,
        CustomUnits = 11,
        Unset = 255
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double DefaultAngleTolerance = Math.PI / 180.0;

        public static bool IsValidDouble(double x)
            => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);

        public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);

        public static double ToDegrees(double radians) => radians * (180.0 / Math.PI);

        /// <summary>Factor that turns a length in <paramref name="from"/> units into
        /// <paramref name="to"/> units (millimeters to meters is 0.001).</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == to) return 1.0;
            double a = MetersPerUnit(from), b = MetersPerUnit(to);
            // A model without units (or with custom units) does not scale.
            if (double.IsNaN(a) || double.IsNaN(b)) return 1.0;
            return a / b;
        }

        static double MetersPerUnit(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Angstroms: return 1e-10;
                case UnitSystem.Nanometers: return 1e-9;
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Decimeters: return 1e-1;
                case UnitSystem.Meters: return 1.0;
                case UnitSystem.Dekameters: return 10.0;
                case UnitSystem.Hectometers: return 100.0;
                case UnitSystem.Kilometers: return 1000.0;
                case UnitSystem.Megameters: return 1e6;
                case UnitSystem.Gigameters: return 1e9;
                case UnitSystem.Microinches: return 0.0254e-6;
                case UnitSystem.Mils: return 0.0254e-3;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                case UnitSystem.NauticalMiles: return 1852.0;
                case UnitSystem.AstronomicalUnits: return 1.495978707e11;
                case UnitSystem.LightYears: return 9.4607304725808e15;
                case UnitSystem.Parsecs: return 3.085677581491367e16;
                default: return double.NaN;
            }
        }
    }
}
