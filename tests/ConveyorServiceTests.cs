/*
 * Exercises ConveyorService against a simulated controller that each test adds to the process-wide
 * AppliedMotionService and removes afterwards. The tests cover openings, model lengths that are
 * valid, empty or not numeric, a missing controller and a disconnected motor. Parallel runs are
 * off because the controller list is shared and the utilities tests rewrite Settings.xml.
 */
using System;
using System.Threading.Tasks;
using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;
using AppliedMotionManager.Services;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppliedMotionManager.Conveyor.Tests;

public class ConveyorServiceTests : IDisposable
{
    private readonly AppliedMotionService _motionService =
        DeviceServiceManager.Instance.GetService<AppliedMotionService>();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with a fresh controller at
    /// zero steps, and the zero-position assertions depend on that.
    /// </summary>
    private readonly AppliedMotionControllerBase _controller = new() { IP = "stand-in" };

    public ConveyorServiceTests()
    {
        _motionService.DevCollection.Add(_controller);
    }

    public void Dispose()
    {
        // The collection outlives the instance, so removal keeps this controller from the next
        // test. After the missing-controller test has already removed it, this Remove just returns
        // false.
        _motionService.DevCollection.Remove(_controller);
    }

    [Fact]
    public async Task AdjustToAnOpening_ThenVerify()
    {
        var service = new ConveyorService();
        var target = new ConveyorTargetLengthProvider { DistanceInMillimeters = 130 };

        Assert.True(await service.AdjustConveyorLengthAsync(target));
        Assert.True(await service.VerifyConveyorLengthAsync(target));

        var position = service.GetConveyorPosition();
        // The precision argument rounds both values to two decimals, which absorbs the step
        // rounding; an opening of 130 expects 30 mm.
        Assert.Equal(30, position.GetSignedMillimeters(), 2);
        Assert.Equal(MotorDirection.Clockwise, position.Direction);
    }

    [Fact]
    public async Task AdjustToAModelLength_ThenVerify()
    {
        var service = new ConveyorService();
        var target = ModelTarget("95");

        Assert.True(await service.AdjustConveyorLengthAsync(target));
        Assert.True(await service.VerifyConveyorLengthAsync(target));

        var position = service.GetConveyorPosition();
        // A model length of 95 expects -5 mm, because the signed millimetres are negative in the
        // anticlockwise direction.
        Assert.Equal(-5, position.GetSignedMillimeters(), 2);
        Assert.Equal(MotorDirection.AntiClockwise, position.Direction);
    }

    [Theory]
    [InlineData("", "Could not get a valid conveyor length.")]
    [InlineData("abc", @"Could not parse ""abc"" to a valid conveyor length.")]
    public async Task BadModelLength_AdjustsNothing(string value, string message)
    {
        var service = new ConveyorService();
        var target = ModelTarget(value);

        // Adjust returns false rather than throwing, and the motor stays at zero. The messages
        // appear only when GetConveyorLengthForModel is called directly.
        Assert.False(await service.AdjustConveyorLengthAsync(target));
        Assert.Equal(0, service.GetConveyorPosition().GetSignedMillimeters());
        var error = Assert.Throws<InvalidOperationException>(() =>
            ConveyorService.GetConveyorLengthForModel(target.TEDataProvider!));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task VerifyAwayFromTarget_IsFalseAndMovesNothing()
    {
        var service = new ConveyorService();

        Assert.False(await service.VerifyConveyorLengthAsync(
            new ConveyorTargetLengthProvider { DistanceInMillimeters = 130 }));
        Assert.Equal(0, service.GetConveyorPosition().GetSignedMillimeters());
        // Checking the enabled state shows that verify does not switch the motor on, not only that
        // it stayed still.
        Assert.False(_controller.IsMotorEnabled());
    }

    [Fact]
    public async Task WithoutController_JobsFail()
    {
        var service = new ConveyorService();
        var target = new ConveyorTargetLengthProvider { DistanceInMillimeters = 130 };

        // While the controller is present, -20 gives 20 mm anticlockwise, with the sign choosing
        // the direction; after the removal, the same call throws.
        var converted = service.ConvertFromDistance(-20);
        Assert.Equal(20, converted.GetUnsignedMillimeters(), 2);
        Assert.Equal(MotorDirection.AntiClockwise, converted.Direction);

        _motionService.DevCollection.Remove(_controller);

        Assert.False(await service.AdjustConveyorLengthAsync(target));
        Assert.False(await service.VerifyConveyorLengthAsync(target));
        Assert.Throws<InvalidOperationException>(() => service.GetConveyorPosition());
        Assert.Throws<InvalidOperationException>(() => service.ConvertFromDistance(-20));
    }

    [Fact]
    public async Task DisconnectedMotor_AdjustFailsWithoutMoving()
    {
        var service = new ConveyorService();
        _controller.IsConnected = false;

        Assert.False(await service.AdjustConveyorLengthAsync(
            new ConveyorTargetLengthProvider { DistanceInMillimeters = 130 }));

        _controller.IsConnected = true;
        Assert.Equal(0, service.GetConveyorPosition().GetSignedMillimeters());
        Assert.False(_controller.IsMotorEnabled());
    }

    private static ConveyorTargetLengthProvider ModelTarget(string conveyorLength)
    {
        return new ConveyorTargetLengthProvider
        {
            UseTEProvider = true,
            TEDataProvider = new ModelData(conveyorLength)
        };
    }

    /// <summary>
    /// Returns the given string only for the ConveyorLength parameter and an empty string for any
    /// other name.
    /// </summary>
    private class ModelData : ITEModelDataProvider
    {
        private readonly string _conveyorLength;

        public ModelData(string conveyorLength)
        {
            _conveyorLength = conveyorLength;
        }

        public string ReadModelParameters(string name)
        {
            return name == ConveyorService.ConveyorLength ? _conveyorLength : string.Empty;
        }
    }
}
