using IDEA.CommonModels.Interfaces;

namespace AppliedMotionManager.Conveyor.Services;

/// <summary>
/// The target of an adjustment or verification: an opening in millimetres, or, when UseTEProvider
/// is set, the ConveyorLength parameter of the model that TEDataProvider reads.
/// </summary>
public class ConveyorTargetLengthProvider
{
    public bool UseTEProvider { get; set; }
    public ITEModelDataProvider? TEDataProvider { get; set; }
    public double DistanceInMillimeters { get; set; }
}
