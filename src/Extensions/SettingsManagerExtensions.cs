/*
 * Reads two conveyor settings from a SettingsManager by fixed node names: the home offset as a
 * double and the open direction as a MotorDirection. ConveyorUtilities reads both values when it
 * converts conveyor lengths.
 */
using AppliedMotionManager.Models;
using IDEA.Settings.Manager;

namespace AppliedMotionManager.Conveyor.Extensions;

public static class SettingsManagerExtensions
{
    public const string HomeOffsetNodeName = "ConveyorHomeOffset";
    public const string ConveyorOpenDirectionNodeName = "ConveyorOpenDirection";
    
    public static double GetConveyorHomeOffset(this SettingsManager settingsManager)
    {
        return settingsManager.GetNode<double>(HomeOffsetNodeName);
    }

    public static MotorDirection GetConveyorOpenDirection(this SettingsManager settingsManager)
    {
        return settingsManager.GetNode<MotorDirection>(ConveyorOpenDirectionNodeName);
    }
}
