// Replacement for AppliedMotionManager.Models.MotorPosition of the motor drive's library.
using System;

namespace AppliedMotionManager.Models;

public class MotorPosition
{
    private readonly DistanceConverter _converter;

    public MotorPosition(DistanceConverter converter)
    {
        _converter = converter;
    }

    /// <summary>
    /// The position in motor steps, Clockwise positive.
    /// </summary>
    internal long Steps { get; set; }

    public MotorDirection Direction => Steps < 0 ? MotorDirection.AntiClockwise : MotorDirection.Clockwise;

    public void SetPositionInmm(double millimeters, MotorDirection direction)
    {
        var steps = _converter.ToSteps(Math.Abs(millimeters));
        Steps = direction == MotorDirection.AntiClockwise ? -steps : steps;
    }

    public void SetPositionInmm(double millimeters)
    {
        Steps = _converter.ToSteps(millimeters);
    }

    public double GetSignedMillimeters() => _converter.ToMillimeters(Steps);

    public double GetUnsignedMillimeters() => Math.Abs(GetSignedMillimeters());

    public bool EqualsWithTolerance(MotorPosition other, double toleranceInMm)
    {
        return Math.Abs(GetSignedMillimeters() - other.GetSignedMillimeters()) <= toleranceInMm;
    }
}
