/*
 * Runs each command-line argument through verify, adjust and verify again against one registered
 * simulated controller. It then prints the results, the final position and the opening computed
 * back from that position. An argument is either an opening in millimetres or, after the
 * ConveyorLength prefix, a model length passed in through ModelData.
 */
using System;
using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Conveyor.Utilities;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Services;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Services;
using Serilog;

// The host program's part: a logger and the motor controller in the device service.
Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
// The tests show that without a controller in this shared collection, adjust and verify return
// false.
DeviceServiceManager.Instance.GetService<AppliedMotionService>().DevCollection
    .Add(new AppliedMotionControllerBase { IP = "simulated" });

var service = new ConveyorService();
const string modelPrefix = ConveyorService.ConveyorLength + "=";

foreach (var arg in args)
{
    var target = new ConveyorTargetLengthProvider();
    if (arg.StartsWith(modelPrefix))
    {
        target.UseTEProvider = true;
        // The range drops the prefix, so ConveyorLength=95 passes "95". An empty remainder makes
        // adjust return false, as the tests show.
        target.TEDataProvider = new ModelData(arg[modelPrefix.Length..]);
    }
    else if (double.TryParse(arg, out var distanceInMillimeters))
        target.DistanceInMillimeters = distanceInMillimeters;
    else
    {
        Console.WriteLine($"{arg}: give an opening in mm or {modelPrefix}value.");
        continue;
    }

    var verifiedBefore = await service.VerifyConveyorLengthAsync(target);
    var adjusted = await service.AdjustConveyorLengthAsync(target);
    var verifiedAfter = await service.VerifyConveyorLengthAsync(target);
    var position = service.GetConveyorPosition();
    // For example, 30 mm clockwise gives back the opening 130, as the utilities tests check.
    var opening = ConveyorUtilities.GetUserOpenLength(position.Direction, position.GetSignedMillimeters());

    Console.WriteLine(
        $"{arg}: verify before {verifiedBefore}, adjust {adjusted}, verify after {verifiedAfter}, " +
        $"position {position.GetSignedMillimeters()} mm {position.Direction}, opening {opening} mm");
}

internal class ModelData : ITEModelDataProvider
{
    private readonly string _conveyorLength;

    public ModelData(string conveyorLength)
    {
        _conveyorLength = conveyorLength;
    }

    public string ReadModelParameters(string name) =>
        name == ConveyorService.ConveyorLength ? _conveyorLength : string.Empty;
}
