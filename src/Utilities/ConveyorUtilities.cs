/*
 * Converts between a user-facing conveyor open length and a distance and direction measured from
 * home, using the home offset and open direction stored in settings. GetHomeOpenLength and
 * GetUserOpenLength undo each other.
 */
using System;
using AppliedMotionManager.Conveyor.Extensions;
using AppliedMotionManager.Models;
using IDEA.Settings.Manager;

namespace AppliedMotionManager.Conveyor.Utilities;

public static class ConveyorUtilities
{
    /// <summary>
    /// Any value other than the two rotations throws, which also makes both conversions below
    /// throw.
    /// </summary>
    public static MotorDirection GetOppositeDirection(MotorDirection direction)
    {
        return direction switch
        {
            MotorDirection.Clockwise => MotorDirection.AntiClockwise,
            MotorDirection.AntiClockwise => MotorDirection.Clockwise,
            _ => throw new NotImplementedException(
                $@"Conveyor direction ""{direction}"" is not implemented.")
        };
    }

    public static double GetUserOpenLength(MotorDirection direction, double homeLength)
    {
        var offset = SettingsManager.Instance.GetConveyorHomeOffset(); // mm
        var closeDirection = GetOppositeDirection(SettingsManager.Instance.GetConveyorOpenDirection());

        homeLength = Math.Abs(homeLength); // mm

        // With an offset of 100 mm, a home length of 20 mm in the close direction gives 80 mm, and
        // in the open direction it gives 120 mm.
        if (direction == closeDirection)
            homeLength = -homeLength;

        return offset + homeLength;
    }

    public static (double distance, MotorDirection direction) GetHomeOpenLength(double openLength)
    {
        var offset = SettingsManager.Instance.GetConveyorHomeOffset();
        var openDirection = SettingsManager.Instance.GetConveyorOpenDirection();

        var distance = openLength - offset;
        var direction = distance < 0 ? GetOppositeDirection(openDirection) : openDirection;

        return (Math.Abs(distance), direction);
    }
}
