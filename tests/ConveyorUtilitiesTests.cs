using System;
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
        Assert.Equal((distance, direction), ConveyorUtilities.GetHomeOpenLength(openLength));
        Assert.Equal(openLength, ConveyorUtilities.GetUserOpenLength(direction, distance));
    }

    [Fact]
    public void OppositeOfUndefinedDirection_Throws()
    {
        Assert.Throws<NotImplementedException>(() => ConveyorUtilities.GetOppositeDirection((MotorDirection)2));
    }
}
