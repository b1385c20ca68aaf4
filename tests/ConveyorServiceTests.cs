using System;
using System.Threading.Tasks;
using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;
using AppliedMotionManager.Services;
using IDEA.Hardware.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppliedMotionManager.Conveyor.Tests;

public class ConveyorServiceTests : IDisposable
{
    private readonly AppliedMotionService _motionService =
        DeviceServiceManager.Instance.GetService<AppliedMotionService>();

    private readonly AppliedMotionControllerBase _controller = new() { IP = "stand-in" };

    public ConveyorServiceTests()
    {
        _motionService.DevCollection.Add(_controller);
    }

    public void Dispose()
    {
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
        Assert.Equal(30, position.GetSignedMillimeters(), 2);
        Assert.Equal(MotorDirection.Clockwise, position.Direction);
    }
}
