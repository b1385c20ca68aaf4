/*
 * Checks the conversion from a user opening to a distance and direction from home and back, and
 * checks that edits to Settings.xml apply to the next call.
 */
using System;
using System.IO;
using AppliedMotionManager.Conveyor.Utilities;
using AppliedMotionManager.Models;
using Xunit;

namespace AppliedMotionManager.Conveyor.Tests;

public class ConveyorUtilitiesTests
{
    [Theory]
    [InlineData(130, 30, MotorDirection.Clockwise)]
    [InlineData(80, 20, MotorDirection.AntiClockwise)]
    [InlineData(100, 0, MotorDirection.Clockwise)]
    public void HomeOpenLength_AndBack(double openLength, double distance, MotorDirection direction)
    {
        // With a home length of 100, 130 gives 30 clockwise and 80 gives 20 anticlockwise.
        Assert.Equal((distance, direction), ConveyorUtilities.GetHomeOpenLength(openLength));
        Assert.Equal(openLength, ConveyorUtilities.GetUserOpenLength(direction, distance));
    }

    [Fact]
    public void ChangedSettings_TakeEffectOnTheNextConversion()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Settings.xml");
        var original = File.ReadAllText(path);
        Assert.Equal((30, MotorDirection.Clockwise), ConveyorUtilities.GetHomeOpenLength(130));

        try
        {
            // Changing 100 to 120 and flipping the direction makes 130 give 10 anticlockwise. The
            // finally block restores the file for later tests.
            File.WriteAllText(path, original.Replace(">100<", ">120<").Replace(">Clockwise<", ">AntiClockwise<"));
            Assert.Equal((10, MotorDirection.AntiClockwise), ConveyorUtilities.GetHomeOpenLength(130));
        }
        finally
        {
            File.WriteAllText(path, original);
        }
    }

    [Fact]
    public void OppositeOfUndefinedDirection_Throws()
    {
        // A value of 2 lies outside both defined members.
        Assert.Throws<NotImplementedException>(() => ConveyorUtilities.GetOppositeDirection((MotorDirection)2));
    }
}
