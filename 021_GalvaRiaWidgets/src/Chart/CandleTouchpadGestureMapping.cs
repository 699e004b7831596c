/*
 * Converts touchpad magnify, pinch and modifier-wheel input into multiplicative zoom factors. Any
 * result that is not finite or not positive is replaced by 1, which means no zoom.
 */
using System;

namespace GalvaRia.Widgets.Chart
{
    internal static class CandleTouchpadGestureMapping
    {
        // A unit wheel delta becomes 1.2x, while opposite merged inputs cancel.
        private const double ModifiedWheelScalePerUnit = 1.2d;

        public static double GetMagnifyScale(Avalonia.Vector delta)
        {
            // A delta Y of 0.1 gives a factor of 1.1, while -1.5 gives -0.5, which is invalid and
            // becomes 1.
            return NormalizeScale(1d + delta.Y);
        }

        public static double GetPinchScale(double currentScale, double previousScale)
        {
            if (!IsValidScale(currentScale) || !IsValidScale(previousScale))
            {
                return 1d;
            }

            // Divides successive cumulative scales to get the step since the last event; for
            // example, 1.5 / 1.2 = 1.25.
            return NormalizeScale(currentScale / previousScale);
        }

        public static double GetModifiedWheelScale(double delta)
        {
            if (!double.IsFinite(delta))
            {
                return 1d;
            }

            // A delta of 1 gives 1.2 and a delta of -1 gives about 0.833.
            return NormalizeScale(Math.Pow(ModifiedWheelScalePerUnit, delta));
        }

        public static bool IsValidScale(double scale)
        {
            return double.IsFinite(scale) && scale > 0d;
        }

        private static double NormalizeScale(double scale)
        {
            return IsValidScale(scale) ? scale : 1d;
        }
    }
}
