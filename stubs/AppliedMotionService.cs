// Replacement for AppliedMotionManager.Services.AppliedMotionService: the list of motor controllers the caller fills.
using System.Collections.Generic;
using AppliedMotionManager.Devices;

namespace AppliedMotionManager.Services;

public class AppliedMotionService
{
    public List<AppliedMotionControllerBase> DevCollection { get; } = new();
}
