// Stand-in for the motor drive (a device): simulates one motor in memory and opens no connection.
using System;
using System.Diagnostics;
using AppliedMotionManager.Models;

namespace AppliedMotionManager.Devices;

public class AppliedMotionControllerBase
{
    private const double LeadInMillimeters = 10; // per revolution
    private const double StepsPerRevolution = 20000;

    private readonly DistanceConverter _converter = new(StepsPerRevolution / LeadInMillimeters);
    private readonly Stopwatch _moveTimer = new();
    private readonly object _lock = new();
    private long _startSteps;
    private long _targetSteps;
    private double _speed; // revs per second
    private double _accel;
    private double _decel;
    private bool _enabled;

    /// <summary>
    /// Only logged; the stand-in connects to nothing.
    /// </summary>
    public string IP { get; set; } = string.Empty;

    public bool IsConnected { get; set; } = true;

    public bool IsResponding() => IsConnected;

    public DistanceConverter GetDistanceConverter() => _converter;

    public MotorPosition GetCurrentPosition()
    {
        if (!IsConnected)
            throw new InvalidOperationException($@"Motor ""{IP}"" is not connected.");

        return new MotorPosition(_converter) { Steps = GetCurrentSteps() };
    }

    public void SetMotorSpeed(double revsPerSecond) => _speed = revsPerSecond;

    public void SetMotorAccel(double accel) => _accel = accel;

    public void SetMotorDecel(double decel) => _decel = decel;

    public bool IsMotorEnabled() => _enabled;

    public void SetMotorState(bool enabled) => _enabled = enabled;

    public void MoveToPosition(MotorPosition position)
    {
        lock (_lock)
        {
            if (!_enabled)
                throw new InvalidOperationException("Motor is disabled.");

            _startSteps = GetCurrentSteps();
            _targetSteps = position.Steps;
            _moveTimer.Restart();
        }
    }

    public bool IsMoving()
    {
        lock (_lock)
            return GetCurrentSteps() != _targetSteps;
    }

    public void StopAll()
    {
        lock (_lock)
        {
            _startSteps = _targetSteps = GetCurrentSteps();
            _moveTimer.Reset();
        }
    }

    /// <summary>
    /// Moves from the start toward the target at the set speed since the last move command.
    /// </summary>
    private long GetCurrentSteps()
    {
        lock (_lock)
        {
            var travelled = (long)(_speed * StepsPerRevolution * _moveTimer.Elapsed.TotalSeconds);
            var distance = _targetSteps - _startSteps;

            return Math.Abs(distance) <= travelled ? _targetSteps : _startSteps + Math.Sign(distance) * travelled;
        }
    }
}
