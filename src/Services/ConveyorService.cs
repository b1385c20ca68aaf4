/*
 * Checks and sets the conveyor length by driving the first Applied Motion controller found to a
 * target position. A requested length is either given in millimetres or read from a model's
 * ConveyorLength parameter. ConveyorUtilities.GetHomeOpenLength turns it into a distance and
 * direction from home, and the controller's distance converter turns that into a MotorPosition.
 * Verification only compares that target with the current position, while adjustment moves the
 * motor if needed, waits for motion to stop and checks again. The public verify and adjust paths
 * log failures and return false rather than throwing.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using AppliedMotionManager.Conveyor.Utilities;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;
using AppliedMotionManager.Services;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Services;
using Serilog;

namespace AppliedMotionManager.Conveyor.Services;

[SupportedOSPlatform("Windows")]
public class ConveyorService
{
    /// <summary>
    /// Upper bound in seconds on how long MoveToPosition keeps polling IsMoving before it gives up
    /// and throws.
    /// </summary>
    public const int MotorMoveTimeout = 300; //seconds
    public const double MotorSpeed = 4; //revs
    public const double MotorAccel = 50; //revs
    public const double MotorDecel = 50; //revs
    /// <summary>
    /// Allowed difference between a current position and a target. It is used for verification, for
    /// skipping a move that is not needed, and for checking the result after a move.
    /// </summary>
    public const double MotorMillimetersTolerance = 0.01; //mm
    /// <summary>
    /// Model parameter key read by GetConveyorLengthForModel; nameof makes its value the text
    /// "ConveyorLength".
    /// </summary>
    public const string ConveyorLength = nameof(ConveyorLength);

    public object? Context { get; set; }

    #region Constructor

    public ConveyorService()
    {
        Context = null;
        // The service is resolved once, at construction; each later lookup picks the first
        // controller from its device collection.
        _appliedMotionService = DeviceServiceManager.Instance.GetService<AppliedMotionService>();
    }

    #endregion

    public virtual async Task<bool> VerifyConveyorLengthAsync(ConveyorTargetLengthProvider conveyorParams)
    {
        // Runs the blocking check on the thread pool so callers can await it.
        return await Task.Run(() => VerifyConveyorLength(conveyorParams));
    }

    private bool VerifyConveyorLength(ConveyorTargetLengthProvider conveyorParams)
    {
        // UseTEProvider selects the model-parameter path; otherwise the plain millimetre distance
        // is used and TEDataProvider is ignored.
        if (conveyorParams.UseTEProvider)
            return VerifyConveyorLength(conveyorParams.TEDataProvider);

        return VerifyConveyorLength(conveyorParams.DistanceInMillimeters);
    }

    private bool VerifyConveyorLength(double distanceInMillimeters)
    {
        if (!TryGetMotorController(out var controller))
        {
            _log.Error("Could not verify conveyor length. Applied motion controller not found..");
            return false;
        }

        // Converting the open length reads the settings and also the controller's current
        // position, and either read can fail here.
        if (!TryGetTargetPosition(controller, distanceInMillimeters, out var targetPosition))
        {
            _log.Error("Could not verify conveyor length. Unknown target position.");
            return false;
        }

        return VerifyConveyorLengthBase(controller, targetPosition);
    }

    private bool VerifyConveyorLength(ITEModelDataProvider modelReader)
    {
        if (!TryGetMotorController(out var controller))
        {
            _log.Error("Could not verify conveyor length. Applied motion controller not found..");
            return false;
        }

        // The model's ConveyorLength parameter is read and parsed first, so a missing or
        // unparseable value ends here with false.
        if (!TryGetTargetPosition(controller, modelReader, out var targetPosition))
        {
            _log.Error("Could not verify conveyor length. Unknown target position.");
            return false;
        }

        return VerifyConveyorLengthBase(controller, targetPosition);
    }

    private static bool VerifyConveyorLengthBase(AppliedMotionControllerBase controller,
        MotorPosition targetPosition)
    {
        MotorPosition currentPosition;

        try
        {
            // A controller that cannot report its position makes verification fail instead of
            // throwing to the caller.
            currentPosition = controller.GetCurrentPosition();
        }
        catch (Exception e)
        {
            _log.Error(e, "Could not verify conveyor length. Unknown current position.");
            return false;
        }

        if (currentPosition.EqualsWithTolerance(targetPosition, MotorMillimetersTolerance))
        {
            _log.Debug(
                @"Conveyor length is at correct position for the selected model: {ConveyorLength} mm.",
                targetPosition.GetSignedMillimeters());

            return true;
        }

        _log.Debug(
            @"Conveyor length position not met. Expected: {Expected} mm; Actual: {Actual} mm; Tolerance: {Tolerance} mm",
            targetPosition.GetSignedMillimeters(),
            currentPosition.GetSignedMillimeters(),
            MotorMillimetersTolerance);

        return false;
    }

    /// <summary>
    /// Runs on the thread pool because MoveConveyor blocks with Thread.Sleep while it polls the
    /// motor.
    /// </summary>
    public virtual async Task<bool> AdjustConveyorLengthAsync(ConveyorTargetLengthProvider adjustment)
    {
        return await Task.Run(() => AdjustConveyorLength(adjustment));
    }

    /// <summary>
    /// Same dispatch as the verify path, but the chosen branch ends in TryMoveConveyor, which may
    /// move the motor.
    /// </summary>
    protected bool AdjustConveyorLength(ConveyorTargetLengthProvider adjustment)
    {
        if (adjustment.UseTEProvider)
            return AdjustConveyorLength(adjustment.TEDataProvider);

        return AdjustConveyorLength(adjustment.DistanceInMillimeters);
    }

    private bool AdjustConveyorLength(ITEModelDataProvider modelReader)
    {
        if (!TryGetMotorController(out var controller))
        {
            _log.Error("Could not adjust conveyor length. Applied motion controller not found..");
            return false;
        }

        if (!TryGetTargetPosition(controller, modelReader, out var targetPosition))
        {
            _log.Error("Could not adjust conveyor length. Unknown target position.");
            return false;
        }

        return TryMoveConveyor(controller, targetPosition);
    }

    private bool AdjustConveyorLength(double distanceInMillimeters)
    {
        if (!TryGetMotorController(out var controller))
        {
            _log.Error("Could not adjust conveyor length. Applied motion controller not found..");
            return false;
        }

        if (!TryGetTargetPosition(controller, distanceInMillimeters, out var targetPosition))
        {
            _log.Error("Could not adjust conveyor length. Unknown target position.");
            return false;
        }

        return TryMoveConveyor(controller, targetPosition);
    }

    /// <summary>
    /// Reads and parses the model's length, then delegates to the millimetre overload. The catch is
    /// needed because GetConveyorLengthForModel throws InvalidOperationException for blank or
    /// non-numeric values. The out value stays null whenever false is returned.
    /// </summary>
    public static bool TryGetTargetPosition(AppliedMotionControllerBase controller, ITEModelDataProvider modelReader,
        out MotorPosition? targetPosition)
    {
        targetPosition = null;

        try
        {
            var distanceInMillimeters = GetConveyorLengthForModel(modelReader);
            return TryGetTargetPosition(controller, distanceInMillimeters, out targetPosition);
        }
        catch (Exception e)
        {
            _log.Error(e, "An error occurred reading conveyor length state.");
            return false;
        }
    }

    /// <summary>
    /// Turns a user open length into a position relative to home, with the sign set by the home
    /// offset and open direction in settings. With an offset of 100 mm, a request of 80 mm becomes
    /// 20 mm in the close direction, and a request of 130 mm becomes 30 mm in the open direction.
    /// Any exception leaves targetPosition null and returns false.
    /// </summary>
    public static bool TryGetTargetPosition(AppliedMotionControllerBase controller, double distanceInMillimeters,
        out MotorPosition? targetPosition)
    {
        targetPosition = null;

        try
        {
            _log.Debug(@"Conveyor open distance target: {ConveyorLength} mm.", distanceInMillimeters);

            var (homeLength, homeDirection) = ConveyorUtilities.GetHomeOpenLength(distanceInMillimeters);
            _log.Debug(@"Conveyor target is {HomeLength} mm opened from home.", homeLength);

            targetPosition = GetTargetPosition(controller, homeLength, homeDirection);
            return true;
        }
        catch (Exception e)
        {
            _log.Error(e, "An error occurred reading conveyor length state.");
            return false;
        }
    }

    /// <summary>
    /// Returns false when the service is null or its collection holds no device; the out value is
    /// null in that case.
    /// </summary>
    public bool TryGetMotorController(out AppliedMotionControllerBase? controller)
    {
        controller = null;
        var conveyorController = _appliedMotionService?.DevCollection.FirstOrDefault();
        if (conveyorController is null)
            return false;

        controller = conveyorController;
        return true;
    }

    /// <summary>
    /// Skips the whole move when the motor is already within tolerance, so the motor is not
    /// enabled, moved or disabled again. Any exception, including one from reading the current
    /// position, becomes false.
    /// </summary>
    private static bool TryMoveConveyor(AppliedMotionControllerBase motorController,
        MotorPosition targetPosition)
    {
        try
        {
            if (motorController.GetCurrentPosition().EqualsWithTolerance(targetPosition,
                    MotorMillimetersTolerance))
            {
                _log.Debug(
                    @"Conveyor length is already in the correct position for the selected model: {ConveyorLength} mm.",
                    targetPosition.GetSignedMillimeters());

                return true;
            }

            return MoveConveyor(motorController, targetPosition);
        }
        catch (Exception e)
        {
            _log.Error(e, "An error occurred setting conveyor length");
            return false;
        }
    }

    /// <summary>
    /// Runs the move in a fixed order: check the link, apply speed and ramps and enable the motor,
    /// move and wait, then read the position again. A failure is logged, and the motor is stopped
    /// if it can still be reached. The finally block disables the motor after success or failure
    /// whenever it is connected and responding, so it is not left enabled.
    /// </summary>
    private static bool MoveConveyor(AppliedMotionControllerBase motorController,
        MotorPosition targetPosition)
    {
        try
        {
            // Throwing here sends an unreachable motor into the catch, which checks the connection
            // again before it tries StopAll.
            if (!motorController.IsConnected || !motorController.IsResponding())
                throw new InvalidOperationException("Motor is not connected or is not responding.");

            // Set default motor speed, accel, decel
            SetMotorDefaultValues(motorController);

            //Move to position
            MoveToPosition(motorController, targetPosition);

            // Verify position
            var currentPosition = motorController.GetCurrentPosition();
            // Motion ending does not prove the target was reached, so the position is read again
            // and a miss beyond tolerance counts as failure.
            if (!currentPosition.EqualsWithTolerance(targetPosition, MotorMillimetersTolerance))
                throw new InvalidOperationException(
                    $@"Could not set correctly the length of the conveyor for that model. Target: {targetPosition.GetUnsignedMillimeters()} mm. Current: {currentPosition.GetUnsignedMillimeters()} mm. Tolerance: {MotorMillimetersTolerance} mm.");

            return true;
        }
        catch (Exception e)
        {
            _log.Error(e, "Could not configure conveyor length with IP \"{MotorIP}\".", motorController.IP);

            // StopAll is sent only while the motor is still connected and answering, so the catch
            // issues no commands to a motor that cannot receive them.
            if (motorController is { IsConnected: true } && motorController.IsResponding())
            {
                motorController.StopAll();
                _log.Error(@"Motor has been stopped.");
            }

            return false;
        }
        finally
        {
            if (motorController is { IsConnected: true } && motorController.IsResponding())
                motorController.SetMotorState(false);
        }
    }

    /// <summary>
    /// Builds the target from the home-relative length and direction with the controller's own
    /// distance converter. The current position is read only for the log line, but a failure to
    /// read it still aborts the caller through that caller's catch.
    /// </summary>
    private static MotorPosition GetTargetPosition(AppliedMotionControllerBase controller,
        double homeLength, MotorDirection direction)
    {
        var position = new MotorPosition(controller.GetDistanceConverter());
        position.SetPositionInmm(homeLength, direction);

        var currentPosition = controller.GetCurrentPosition();
        _log.Debug(
            @"Changing conveyor length: From {CurrentPosition} mm in the {CurrentDirection} direction to {TargetPosition} mm in {TargetDirection}.",
            currentPosition.GetUnsignedMillimeters(), currentPosition.Direction, position.GetUnsignedMillimeters(),
            position.Direction);

        return position;
    }

    /// <summary>
    /// Speed, acceleration and deceleration are applied before every move. A disabled motor is
    /// enabled and given 200 ms before the move command is sent.
    /// </summary>
    private static void SetMotorDefaultValues(AppliedMotionControllerBase motorController)
    {
        //The default motor settings for speed and accel/decel
        motorController.SetMotorSpeed(MotorSpeed);
        motorController.SetMotorAccel(MotorAccel);
        motorController.SetMotorDecel(MotorDecel);

        if (!motorController.IsMotorEnabled())
        {
            motorController.SetMotorState(true);
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Parses the text with double.TryParse, which uses the current culture. Under a culture with
    /// '.' as its decimal separator, "125.5" gives 125.5, while an empty, whitespace or non-numeric
    /// value throws InvalidOperationException.
    /// </summary>
    public static double GetConveyorLengthForModel(ITEModelDataProvider modelReader)
    {
        //Get desired conveyor length state
        var stateStr = modelReader.ReadModelParameters(ConveyorLength);

        if (string.IsNullOrWhiteSpace(stateStr))
            throw new InvalidOperationException(@"Could not get a valid conveyor length.");

        if (!double.TryParse(stateStr, out var distanceInMM))
            throw new InvalidOperationException($@"Could not parse ""{stateStr}"" to a valid conveyor length.");

        return distanceInMM;
    }

    /// <summary>
    /// Sends the move, then polls IsMoving every 200 ms. The loop ends when motion stops or after
    /// more than 300 s, which is roughly 1500 polls. On timeout, motion is still true and the
    /// method throws, and MoveConveyor turns that into a stop and false.
    /// </summary>
    private static void MoveToPosition(AppliedMotionControllerBase motorController, MotorPosition targetPosition)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        motorController.MoveToPosition(targetPosition);

        //Wait to move...
        var motion = true;
        while (motion)
        {
            Thread.Sleep(200);
            motion = motorController.IsMoving();

            if (timer.Elapsed.TotalSeconds > MotorMoveTimeout)
                break;
        }

        if (motion)
            throw new InvalidOperationException(
                $@"Conveyor motion has timed out. Elapsed time: {MotorMoveTimeout} seconds.");
    }

    /// <summary>
    /// Unlike the verify and adjust paths, a missing controller here throws instead of returning
    /// false.
    /// </summary>
    public MotorPosition GetConveyorPosition()
    {
        if (!TryGetMotorController(out var controller))
        {
            _log.Error("Could not verify conveyor length. Applied motion controller not found..");
            throw new InvalidOperationException(
                "Could not verify conveyor length. Applied motion controller not found..");
        }

        return controller.GetCurrentPosition();
    }

    /// <summary>
    /// Converts the distance with the controller's distance converter only. Unlike
    /// TryGetTargetPosition, it applies no home offset or open direction from settings.
    /// </summary>
    public MotorPosition ConvertFromDistance(double distanceInMillimiters)
    {
        if (!TryGetMotorController(out var controller))
            throw new InvalidOperationException(@"Unable to get motor controller.");

        var position = new MotorPosition(controller.GetDistanceConverter());
        position.SetPositionInmm(distanceInMillimiters);
        _log.Verbose("converted distance: {Distance} to {Distance2}", distanceInMillimiters,
            position.GetSignedMillimeters());
        return position;
    }

    #region Variables

    /// <summary>
    /// Expression-bodied, so Log.Logger is read on every use and a logger configured later is still
    /// picked up.
    /// </summary>
    private static ILogger _log => Log.Logger;

    private readonly AppliedMotionService _appliedMotionService;

    #endregion
}
