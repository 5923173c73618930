using Serilog;
using SimSwitch.Display.NvApi;

namespace SimSwitch.Display;

public class DisplayOperationResult
{
  public bool Success { get; set; }
  public string? ErrorMessage { get; set; }

  /// <summary>False when the display state was NOT changed (e.g. early exit after max switch attempts).</summary>
  public bool StateChanged { get; set; } = true;

  /// <summary>True when all automated strategies failed and the user must take manual action.</summary>
  public bool RequiresManualIntervention { get; set; }

  /// <summary>
  /// Carries the primary NvAPI task when it blew its timeout.  If non-null the caller must
  /// keep waiting on this task in the worker thread (via a shorter secondary timeout) before
  /// letting the thread proceed to any fallback path.
  /// </summary>
  public Task? AbandonedTask { get; set; }
}

/// <summary>
/// Handles NVIDIA API fallback strategies for Mosaic enable/disable.
/// Each strategy tries a different approach to recover from API failures.
/// Strategies are tried in order; first success wins.
/// All NvAPI calls are timeout-protected.
/// </summary>
public class NvidiaFallbackHandler
{
  private readonly ILogger _logger = Log.ForContext<NvidiaFallbackHandler>();
  private readonly NvidiaDisplayManager _nvidiaManager;

  // SetDisplayConfig flags.
  private const uint SdcApplyTopologyExtend = NativeDisplayConfig.SDC_APPLY | NativeDisplayConfig.SDC_TOPOLOGY_EXTEND;
  private const uint SdcApplyUseDatabaseCurrent = NativeDisplayConfig.SDC_APPLY | NativeDisplayConfig.SDC_USE_DATABASE_CURRENT;

  // Give abandoned primary calls a longer chance to finish before any fallback
  // issues calls into the driver.
  private static readonly TimeSpan AbandonedCallWait = TimeSpan.FromSeconds(30);

  public NvidiaFallbackHandler(NvidiaDisplayManager nvidiaManager)
  {
    _nvidiaManager = nvidiaManager;
  }

  /// <summary>
  /// Attempts to recover when the primary Mosaic enable/disable call failed.
  ///
  /// All NvAPI calls are dispatched through a timeout-guarded task so that a hung
  /// driver call cannot permanently freeze the switching thread.  Before any fallback
  /// runs, the display call gate must be acquired and all outstanding NvAPI tasks
  /// must have finished (up to 10 s); otherwise no new call enters the driver.
  /// </summary>
  /// <param name="enableSurround">True when called from the enable path, false for disable path.</param>
  /// <param name="primaryTimedOutTask">
  /// The task from the primary attempt that blew its timeout.  Used to report whether
  /// the abandoned call is still running in the driver.
  /// </param>
  public DisplayOperationResult TryFallback(
    bool enableSurround,
    Task? primaryTimedOutTask = null,
    NvMosaicGridTopoV2[]? savedGrids = null)
  {
    _logger.Warning("Primary NVIDIA Mosaic API failed. Attempting fallback strategies...");

    // Report whether the primary task is still running; the gate below waits for it.
    if (primaryTimedOutTask is not null && !primaryTimedOutTask.IsCompleted)
    {
      _logger.Information("Primary NvAPI call is still running in the driver — waiting for it before any fallback");
    }

    // The disable path waits up to two minutes for the gate and the enable path 60 s; if the gate
    // cannot be taken, nothing is sent to the driver.
    using var gate = DisplayCallGate.TryEnter(
      enableSurround ? TimeSpan.FromSeconds(60) : TimeSpan.FromMinutes(2),
      "NVIDIA fallback");
    // The gate is entered first and then the task registry is drained, so a caller that gets past
    // this check holds the gate with no NvAPI task left running; either wait failing means a new
    // driver call could race an old one.
    if (gate is null || !NvApiTaskRegistry.WaitForAllTasks(TimeSpan.FromSeconds(10)))
    {
      return OutstandingCallResult(enableSurround);
    }

    try
    {
      return enableSurround
        ? TryEnableFallback(savedGrids)
        : TryDisableFallback();
    }
    catch (DisplayGateBusyException ex)
    {
      _logger.Error(ex, "Fallback stopped: a timed-out NvAPI call is still running in the driver");
      return OutstandingCallResult(enableSurround);
    }
  }

  #region Disable fallback

  /// <summary>
  /// Disable fallback with 3 escalation levels:
  ///   Level 1: Check Mosaic state after abandoned NvAPI tasks finished, then retry SetDisplayGrids
  ///   Level 2: Reinitialize NvAPI and try one final disable
  ///   Level 3: Return manual intervention required
  /// </summary>
  private DisplayOperationResult TryDisableFallback()
  {
    // Level 1: Abandoned NvAPI tasks have finished, check state
    try
    {
      _logger.Information("Abandoned NvAPI tasks completed. Checking Mosaic state...");
      var grids = RunNvApiWithTimeout(
        () => NvApiNative.MosaicEnumDisplayGrids(),
        "MosaicEnumDisplayGrids (post-wait check)",
        TimeSpan.FromSeconds(30));
      // Any grid wider or taller than one display means Mosaic is still spanning; an empty
      // enumeration counts as disabled.
      var mosaicActive = grids.Any(g => g.Columns > 1 || g.Rows > 1);

      if (!mosaicActive)
      {
        _logger.Information("Mosaic is now disabled (abandoned call succeeded in background)");
        _logger.Information("Reinitializing NvAPI after fallback disable to clear state...");
        // Reinitializes even on success so later calls do not run through handles left by the call
        // that timed out.
        ReinitializeNvidiaApi();
        return new DisplayOperationResult { Success = true };
      }

      // Abandoned call finished but didn't disable — try again with individual grids
      _logger.Information("Abandoned calls finished but Mosaic still active. Retrying disable with individual grids...");
      // Splits whatever spanned grids remain into one grid per display, and applies them with
      // AllowInvalid so the driver does not reject the split layout.
      var individualGrids = NvidiaDisplayManager.BuildIndividualGrids(grids);
      RunNvApiWithTimeout(
        () => NvApiNative.MosaicSetDisplayGrids(individualGrids, NvMosaicSetDisplayTopoFlag.AllowInvalid),
        "MosaicSetDisplayGrids (post-wait disable)",
        TimeSpan.FromSeconds(30));
      _logger.Information("Post-wait disable via SetDisplayGrids succeeded");
      _logger.Information("Reinitializing NvAPI after fallback disable to clear state...");
      ReinitializeNvidiaApi();
      return new DisplayOperationResult { Success = true };
    }
    catch (Exception ex) when (ex is not DisplayGateBusyException)
    {
      _logger.Warning(ex, "Post-wait NvAPI check/retry failed");
    }

    // Level 2: Reinitialize NvAPI and try one final disable
    try
    {
      _logger.Information("Reinitializing NvAPI and trying one final disable with individual grids...");
      ReinitializeNvidiaApi();
      // Gives the reinitialized API time to settle before grids are enumerated again.
      Thread.Sleep(2000);

      var grids = RunNvApiWithTimeout(
        () => NvApiNative.MosaicEnumDisplayGrids(),
        "MosaicEnumDisplayGrids (post-reinit)",
        TimeSpan.FromSeconds(30));
      var individualGrids = NvidiaDisplayManager.BuildIndividualGrids(grids);
      RunNvApiWithTimeout(
        () => NvApiNative.MosaicSetDisplayGrids(individualGrids, NvMosaicSetDisplayTopoFlag.AllowInvalid),
        "MosaicSetDisplayGrids (final disable)",
        TimeSpan.FromSeconds(30));
      _logger.Information("Final disable after reinit succeeded");

      ReinitializeNvidiaApi();
      return new DisplayOperationResult { Success = true };
    }
    catch (Exception ex) when (ex is not DisplayGateBusyException)
    {
      _logger.Warning(ex, "Final disable after reinit also failed");
    }

    // Level 3: All automated recovery failed
    return ManualInterventionResult(enableSurround: false);
  }

  #endregion

  #region Enable fallback

  /// <summary>
  /// Enable fallback with 3 strategies:
  ///   Strategy 1: Enable Mosaic via MosaicEnableCurrentTopology(bool) (screen-off recovery)
  ///   Strategy 2: Direct saved profile grid re-apply (MosaicSetDisplayGrids)
  ///   Strategy 3: Topology reset + reinit + saved profile grid re-apply
  /// </summary>
  private DisplayOperationResult TryEnableFallback(NvMosaicGridTopoV2[]? savedGrids)
  {
    // The expected shape is taken from the saved grids up front so each strategy checks against
    // the same target rather than trusting the API call's return.
    var (targetRows, targetCols, targetCount) = NvidiaDisplayManager.GetSurroundShape(savedGrids);

    // Step A: Always reinitialize NvAPI first — at this point NvAPI is in an unknown
    // state (the primary task may have timed out mid-call, leaving DLL handles stale).
    _logger.Information("Enable fallback Step A: Re-initializing NVIDIA API to clear corrupted state...");
    ReinitializeNvidiaApi();

    // Step B: Reset Windows display configuration to clear driver-side Mosaic corruption.
    // The driver's internal Mosaic state (VidPN topology, overlays) can be in a
    // corrupted state that blocks NvAPI topology/grid operations.
    //
    // Calling SetDisplayConfig with SDC_TOPOLOGY_EXTEND resets the Windows display
    // configuration from the driver's perspective, forcing it to recalculate Mosaic
    // topology cleanly. SDC_USE_DATABASE_CURRENT is tried if that fails.
    try
    {
      _logger.Information("Enable fallback: Resetting display topology via SDC_TOPOLOGY_EXTEND...");
      // Returns a Win32 status code, where zero means success; any other value triggers the
      // database-current attempt.
      var resetResult = NativeDisplayConfig.SetDisplayConfig(0, null, 0, null, SdcApplyTopologyExtend);
      if (resetResult == 0)
      {
        _logger.Information("Topology reset succeeded. Waiting 8s for driver to stabilize...");
        // 8 second wait: gives the NVIDIA driver time to recalculate Mosaic topology
        // cleanly after the topology change before grid recreation is attempted.
        Thread.Sleep(8000);
      }
      else
      {
        _logger.Warning("Topology reset failed with error {Error}. Trying SDC_USE_DATABASE_CURRENT...", resetResult);
        var databaseResetResult = NativeDisplayConfig.SetDisplayConfig(0, null, 0, null, SdcApplyUseDatabaseCurrent);
        if (databaseResetResult == 0)
        {
          _logger.Information("SDC_USE_DATABASE_CURRENT succeeded. Waiting 8s for driver to stabilize...");
          Thread.Sleep(8000);
        }
        else
        {
          _logger.Warning("SDC_USE_DATABASE_CURRENT also failed with error {Error}", databaseResetResult);
          // Both resets failed, so the wait is shorter than the 8 s used after a reset that
          // succeeded; the retries below still run.
          Thread.Sleep(5000);
        }
      }
    }
    catch (Exception ex)
    {
      _logger.Warning(ex, "Topology reset threw exception. Continuing with retry anyway...");
      Thread.Sleep(5000);
    }

    // Step C: Reinitialize NvAPI a second time after topology reset.
    _logger.Information("Enable fallback Step C: Second NVIDIA re-init after topology reset...");
    ReinitializeNvidiaApi();
    Thread.Sleep(2000);

    // Strategy 1: Mosaic-specific API — enable Mosaic on current topology with screen-off support.
    try
    {
      _logger.Information("Enable fallback retry 1: Attempting EnableCurrentTopology(true)...");
      RunNvApiWithTimeout(
        () => NvApiNative.MosaicEnableCurrentTopology(enable: true),
        "MosaicEnableCurrentTopology (enable retry 1)",
        TimeSpan.FromSeconds(30));

      // A returned call does not prove Mosaic came up, so the grid is enumerated again and
      // compared with the saved shape before success is reported.
      if (VerifyEnabled(targetRows, targetCols, targetCount, "retry 1"))
      {
        _logger.Information("Enable fallback retry 1 succeeded: Mosaic enabled via EnableCurrentTopology");
        return new DisplayOperationResult { Success = true };
      }
    }
    catch (Exception ex) when (ex is not DisplayGateBusyException)
    {
      _logger.Warning(ex, "Enable fallback retry 1 EnableCurrentTopology(true) failed");
    }

    // Strategy 2: SetGridTopologies with saved profile grid data.
    if (savedGrids is not null && savedGrids.Length > 0)
    {
      try
      {
        _logger.Information("Enable fallback retry 2: Using saved profile grid data ({Count} grids)...", savedGrids.Length);
        ReinitializeNvidiaApi();
        Thread.Sleep(2000);

        RunNvApiWithTimeout(
          () => NvApiNative.MosaicSetDisplayGrids(savedGrids, NvMosaicSetDisplayTopoFlag.NoFlag),
          "MosaicSetDisplayGrids (enable retry 2 - saved grids)",
          TimeSpan.FromSeconds(30));

        if (VerifyEnabled(targetRows, targetCols, targetCount, "retry 2"))
        {
          _logger.Information("Enable fallback retry 2 succeeded: SetGridTopologies with saved profile data");
          return new DisplayOperationResult { Success = true };
        }
      }
      catch (Exception ex) when (ex is not DisplayGateBusyException)
      {
        _logger.Warning(ex, "Enable fallback retry 2 (saved profile grids) also failed");
      }

      // Strategy 3: Nuclear reset — SDC_TOPOLOGY_EXTEND + reinit + reapply
      try
      {
        _logger.Information("Enable fallback retry 3: Nuclear reset — SDC_TOPOLOGY_EXTEND + reinit + saved grids...");
        ReinitializeNvidiaApi();
        Thread.Sleep(1000);

        // The result is only logged; the grids are re-applied whether or not this reset succeeds.
        var nuclearResult = NativeDisplayConfig.SetDisplayConfig(0, null, 0, null, SdcApplyTopologyExtend);
        _logger.Information("Nuclear SDC_TOPOLOGY_EXTEND result: {Result}", nuclearResult);

        Thread.Sleep(5000);

        ReinitializeNvidiaApi();
        Thread.Sleep(3000);

        RunNvApiWithTimeout(
          () => NvApiNative.MosaicSetDisplayGrids(savedGrids, NvMosaicSetDisplayTopoFlag.NoFlag),
          "MosaicSetDisplayGrids (enable retry 3 - nuclear)",
          TimeSpan.FromSeconds(30));

        if (VerifyEnabled(targetRows, targetCols, targetCount, "retry 3"))
        {
          _logger.Information("Enable fallback retry 3 succeeded!");
          return new DisplayOperationResult { Success = true };
        }
      }
      catch (Exception ex) when (ex is not DisplayGateBusyException)
      {
        _logger.Warning(ex, "Enable fallback retry 3 (nuclear reset) also failed");
      }
    }

    return ManualInterventionResult(enableSurround: true);
  }

  private bool VerifyEnabled(int rows, int cols, int count, string step)
  {
    // Short pause so the enumeration sees the topology the driver just applied and not the
    // previous one.
    Thread.Sleep(500);
    var grids = RunNvApiWithTimeout(
      () => NvApiNative.MosaicEnumDisplayGrids(),
      $"MosaicEnumDisplayGrids (verify {step})",
      TimeSpan.FromSeconds(30));
    // Counts as success only when the exact rows, columns and display count from the saved profile
    // are active; a different spanned layout returns false.
    if (NvidiaDisplayManager.HasSurroundGrid(grids, rows, cols, count))
    {
      return true;
    }

    _logger.Warning("Enable fallback {Step} reported success but the expected Surround grid is not active", step);
    return false;
  }
  #endregion

  #region Helpers

  /// <summary>
  /// Used only once every automated strategy for the given direction has failed; StateChanged keeps
  /// its default of true.
  /// </summary>
  private DisplayOperationResult ManualInterventionResult(bool enableSurround)
  {
    string action = enableSurround ? "enable" : "disable";
    _logger.Error("All fallback strategies failed. Manual intervention required to {Action} NVIDIA Surround", action);
    return new DisplayOperationResult
    {
      Success = false,
      ErrorMessage = $"Could not {action} NVIDIA Surround automatically. " +
                     $"Please {action} it manually in NVIDIA Control Panel.",
      RequiresManualIntervention = true
    };
  }

  /// <summary>
  /// Last-resort safety stop. If a timed-out NvAPI call is still running nothing
  /// new may enter the driver: a concurrent display change against the running
  /// call can end in a bugcheck.
  /// </summary>
  private DisplayOperationResult OutstandingCallResult(bool enableSurround)
  {
    // RequiresManualIntervention is set here as well, but the message tells the user to wait and
    // retry, not to change settings by hand.
    var action = enableSurround ? "enable" : "disable";
    _logger.Error("A timed-out NvAPI call is still running in the driver — refusing further display calls to avoid a BSOD");
    return new DisplayOperationResult
    {
      Success = false,
      ErrorMessage = $"Could not {action} NVIDIA Surround: {DisplayCallGate.BusyMessage}",
      RequiresManualIntervention = true
    };
  }

  /// <summary>Synchronous-with-timeout wrapper for fallback NvAPI calls.</summary>
  private void RunNvApiWithTimeout(Action action, string operationName, TimeSpan timeout)
  {
    // RunNative's own result is discarded; only the timeout outcome matters here, and exceptions
    // from the action propagate to the strategy's catch.
    if (!DisplayCallGate.RunNative(action, timeout, operationName, out _))
    {
      _logger.Warning("{Operation} timed out after {Timeout}s", operationName, (int)timeout.TotalSeconds);
      // Fail-fast: if the abandoned call completed, continue with a timeout error.
      // Otherwise leave the lock held so nothing re-enters the driver at all.
      if (!DisplayCallGate.EnsureHeld(AbandonedCallWait, operationName))
      {
        // Throwing this type ends the whole fallback: every strategy filters it out of its catch,
        // so it reaches TryFallback and becomes the outstanding-call result instead of moving on
        // to the next strategy.
        throw new DisplayGateBusyException(operationName);
      }
      // A plain timeout is only thrown once the abandoned call has finished, so the catch blocks
      // can fall through to the next strategy without another call entering the driver while one
      // is still running.
      throw new TimeoutException($"{operationName} timed out after {(int)timeout.TotalSeconds}s");
    }
  }

  private T RunNvApiWithTimeout<T>(Func<T> func, string operationName, TimeSpan timeout)
  {
    // Keeps the default only when RunNvApiWithTimeout throws, and in that case the value is never
    // returned.
    T result = default!;
    RunNvApiWithTimeout(() => { result = func(); }, operationName, timeout);
    return result;
  }

  /// <summary>
  /// Reinitialize NvAPI to clear any corrupted internal state after an uncertain failure.
  /// This is called whenever the primary or fallback API call leaves NvAPI in an
  /// unknown state (driver may be mid-operation).
  /// </summary>
  private void ReinitializeNvidiaApi()
  {
    // A failed reinit is only logged; the following NvAPI calls still run and their own failures
    // move the handler on to the next strategy.
    if (!_nvidiaManager.Reinitialize())
    {
      _logger.Warning("NvAPI re-initialization failed");
    }
  }

  #endregion
}
