// Replacement for the motor drive library's distance converter: millimetres to motor steps and back.
using System;

namespace AppliedMotionManager.Models;

public class DistanceConverter
{
    private readonly double _stepsPerMillimeter;

    public DistanceConverter(double stepsPerMillimeter)
    {
        _stepsPerMillimeter = stepsPerMillimeter;
    }

    internal long ToSteps(double millimeters) => (long)Math.Round(millimeters * _stepsPerMillimeter);

    internal double ToMillimeters(long steps) => steps / _stepsPerMillimeter;
}
