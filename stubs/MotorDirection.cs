// Replacement for AppliedMotionManager.Models.MotorDirection of the motor drive's library.
namespace AppliedMotionManager.Models;

public enum MotorDirection
{
    Clockwise,
    AntiClockwise
}
