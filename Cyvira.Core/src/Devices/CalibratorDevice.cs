/*
 * Combines two calibrator devices, Left and Right, into one reference that a device under test
 * (DUT) is compared against. Calibration and tolerance-check runs are handed to helpers in
 * Commands.Calibration, which receive lambdas built here that drive a setpoint (Control), take
 * paired readings (ReadDataConcurrent or ReadDataConcurrentRetry), and zero and tare the three
 * devices. Control picks the single device that regulates flow, takes the other controllers out of
 * control, and converts the DUT percent into the calibrator's scale when a calibrator drives.
 * ReadData reads Left and Right concurrently, rejects the pair if their averages drift too far
 * apart, then returns the left, right or rounded averaged series.
 */
using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Data.Calibration;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvira.Core.Devices {
   /// <summary>
   /// The only state is the two devices passed in; every operation reads Left and Right through
   /// them, and several steps need both to report the same mass flow scale.
   /// </summary>
   public class CalibratorDevice : IChange {
      /// <summary>
      /// Percent of calibrator full scale by which the Left and Right averages may differ in
      /// ReadData; with a full scale of 100, a value of 1 allows a difference of 1.0.
      /// </summary>
      const int DefaultAcceptableCalVariationPercent = 1;

      /// <summary>
      /// Builds a new Changes on each get by merging all changes from both devices.
      /// </summary>
      public Changes Changes {
         get {
            return new Changes()
               .With(Left.Changes.All())
               .With(Right.Changes.All());
         }
      }

      public Device Left { get; }
      public Device Right { get; }

      public CalibratorDevice(Device left, Device right) {
         Left = left;
         Right = right;
      }

      /// <summary>
      /// Both scales are read one after the other in the same unit, so the != comparison is between
      /// like values; on a match, Left's reading stands for the pair.
      /// </summary>
      public async Task<Reading> ReadMassFlowScale(Option<UnitOfMeasure> unit = default) {
         Reading scaleLeft = await Left.Measurement.ReadMassFlowScale(unit);
         Reading scaleRight = await Right.Measurement.ReadMassFlowScale(unit);
         if (scaleLeft != scaleRight) {
            throw new InvalidOperationException("Left and Right calibrator devices did not have matching scales.");
         }
         return scaleLeft;
      }

      public IObservable<ToleranceCheckResult> ToleranceCheck(ToleranceCheckSettings settings, IDevice dut, Func<double, Task> manualControl,
            IObserver<(CalStatus, string)> status, CancellationToken token = default) {
         // Order is DUT, Left, Right, the same order used by Calibrate.
         var devices = new[] { dut, Left, Right }.ToImmutableList();
         return Commands.Calibration.ToleranceCheckHelper(
            settings,
            async (point) => await Control(point, dut, settings.AutoControlDevice, settings.AutoControlPreferDUT, settings.AutoControlWaitTime, manualControl, status, token),
            async () => await ReadDataConcurrentRetry(settings.IntegrationTime, settings.CalMeasMode, dut, settings.AcceptableVariancePercent, status, DefaultAcceptableCalVariationPercent, token),
            async () => {
               // The ZeroDelay wait falls only between the two groups; ZeroDUTFirst decides
               // whether the DUT or both calibrators are zeroed first.
               if (settings.ZeroDUTFirst) {
                  await dut.Calibration.TryZeroSetpoint();
                  await Task.Delay(settings.ZeroDelay);
                  await Left.Calibration.TryZeroSetpoint();
                  await Right.Calibration.TryZeroSetpoint();
               }
               else {
                  await Left.Calibration.TryZeroSetpoint();
                  await Right.Calibration.TryZeroSetpoint();
                  await Task.Delay(settings.ZeroDelay);
                  await dut.Calibration.TryZeroSetpoint();
               }
            },
            devices,
            token,
            dut
         );
      }

      /// <summary>
      /// Unlike ToleranceCheck, no control lambda and no token are given to the helper; the token
      /// only reaches the read lambda.
      /// </summary>
      public async Task<ToleranceCheckResult> SingleToleranceCheck(double point, ToleranceCheckSettings settings, IDevice dut, IObserver<(CalStatus, string)> status, CancellationToken token = default) {
         var devices = new[] { dut, Left, Right }.ToImmutableList();
         return await Commands.Calibration.SingleToleranceCheckHelper(
            point,
            settings,
            async () => await ReadDataConcurrentRetry(settings.IntegrationTime, settings.CalMeasMode, dut, settings.AcceptableVariancePercent, status, DefaultAcceptableCalVariationPercent, token),
            async () => {
               if (settings.ZeroDUTFirst) {
                  await dut.Calibration.TryZeroSetpoint();
                  await Task.Delay(settings.ZeroDelay);
                  await Left.Calibration.TryZeroSetpoint();
                  await Right.Calibration.TryZeroSetpoint();
               }
               else {
                  await Left.Calibration.TryZeroSetpoint();
                  await Right.Calibration.TryZeroSetpoint();
                  await Task.Delay(settings.ZeroDelay);
                  await dut.Calibration.TryZeroSetpoint();
               }
            },
            devices
         );
      }

      public async Task Calibrate(CalibrationSettings settings, IDevice dut, Func<double, Task> manualControl, IObserver<(CalStatus, string)> status, CancellationToken token = default) {
         await Commands.Calibration.CalibrateHelper(
            dut,
            async (point) => await Control(point, dut, settings.AutoControlDevice, settings.AutoControlPreferDUT, settings.AutoControlWaitTime, manualControl, status, token),
            async (retry) => {
               // The helper picks per call whether a read goes through the retry wrapper, which
               // alone receives status, or makes one attempt.
               if (retry) {
                  return await ReadDataConcurrentRetry(settings.IntegrationTime, settings.CalMeasMode, dut, settings.AcceptableVariancePercent, status, DefaultAcceptableCalVariationPercent, token);
               }
               else {
                  return await ReadDataConcurrent(settings.IntegrationTime, settings.CalMeasMode, dut, settings.AcceptableVariancePercent, DefaultAcceptableCalVariationPercent, token);
               }
            },
            async () => {
               if (settings.ZeroDUTFirst) {
                  await dut.Calibration.TryZeroSetpoint();
                  await Task.Delay(settings.ZeroDelay);
                  await Left.Calibration.TryZeroSetpoint();
                  await Right.Calibration.TryZeroSetpoint();
               }
               else {
                  await Left.Calibration.TryZeroSetpoint();
                  await Right.Calibration.TryZeroSetpoint();
                  await Task.Delay(settings.ZeroDelay);
                  await dut.Calibration.TryZeroSetpoint();
               }
            },
            status,
            new[] { dut, Left, Right }.ToImmutableList(),
            token,
            async () => {
               // Tares run in sequence: DUT, then Left, then Right.
               await dut.Calibration.Tare();
               await Left.Calibration.Tare();
               await Right.Calibration.Tare();
            },
            settings.AutoControlPreferDUT
         );
      }

      /// <summary>
      /// setpointPercentDUT is a percent of DUT full scale; an IDevice that is neither a
      /// BASISDevice nor a Device fails the casts.
      /// </summary>
      public async Task Control(double setpointPercentDUT, IDevice dut, bool auto, bool preferDUT, TimeSpan autoWait, Func<double, Task> manual, IObserver<(CalStatus, string)> status, CancellationToken token = default) {
         Reading dutScale = await (dut is BASISDevice b ? b.Measurement.ReadMassFlowScale() : ((Device)dut).Measurement.ReadMassFlowScale());
         // isUpscaled only changes the status text, which shows the percent doubled; 25 is
         // reported as 50.
         bool isUpscaled = dut is BASISDevice b2 && preferDUT && (b2.OriginalScale.HasValue(out _));
         var (dutScaleValue, dutScaleUnit) = dutScale.Require("DUT Mass Flow Scale");
         // The calibrator scale is read in the DUT's unit so the ratio below has no unit.
         var calScaleValue = (await ReadMassFlowScale(dutScaleUnit)).Require("Cal Mass Flow Scale").Item1;
         // With a DUT full scale of 50 and a calibrator full scale of 200, the factor is 0.25, so
         // 40% of DUT becomes a 10% calibrator setpoint.
         var calScaleFactor = dutScaleValue / calScaleValue;
         status.OnNext((CalStatus.Info, "Changing setpoint to " + ((isUpscaled ? setpointPercentDUT * 2 : setpointPercentDUT).ToString("0.####")) + "% (of DUT full scale)."));
         bool leftHasControl = await HasControl(Left);
         bool rightHasControl = await HasControl(Right);
         bool dutHasControl = await HasControl(dut);
         // All control queries are done before cancellation is checked, and no device has been
         // changed yet; after this only the wait below observes the token.
         token.ThrowIfCancellationRequested();
         if (auto) {
            if (preferDUT) {
               // Throws before any device is taken out of control.
               if (!dutHasControl) {
                  throw new Exception("Cannot control with DUT; device is not a mass flow controller.");
               }
               // Every other controller is driven by TakeOutOfControl before the chosen one gets its setpoint,
               // so only one device regulates the flow.
               if (leftHasControl) {
                  await TakeOutOfControl(Left);
               }
               if (rightHasControl) {
                  await TakeOutOfControl(Right);
               }
               if (dut is BASISDevice dutc) {
                  // When the override hold reads true, SetValveDriveSetpoint(false) is sent before
                  // the setpoint is written.
                  var r = await dutc.Control.IsValveOverrideHold.Run();
                  if (r) {
                     await dutc.Control.SetValveDriveSetpoint(false);
                  }
                  // The DUT gets the unscaled percent because it is already in its own full scale.
                  await dutc.Control.WriteReadSetpoint(PercentSetpoint(setpointPercentDUT));
               }
               else {
                  await ((Device)dut).Control.WriteReadSetpoint(PercentSetpoint(setpointPercentDUT));
               }
            }
            else {
               // Left wins when both calibrators can control; Right is only used when Left cannot.
               if (leftHasControl) {
                  if (rightHasControl) {
                     await TakeOutOfControl(Right);
                  }
                  if (dutHasControl) {
                     await TakeOutOfControl(dut);
                  }
                  // Scaled by calScaleFactor since the percent must be expressed against the
                  // calibrator's full scale.
                  await Left.Control.WriteReadSetpoint(PercentSetpoint((setpointPercentDUT) * calScaleFactor));
               }
               else if (rightHasControl) {
                  if (leftHasControl) {
                     await TakeOutOfControl(Left);
                  }
                  if (dutHasControl) {
                     await TakeOutOfControl(dut);
                  }
                  await Right.Control.WriteReadSetpoint(PercentSetpoint((setpointPercentDUT) * calScaleFactor));
               }
               else {
                  // Reached without having taken the DUT out of control.
                  throw new Exception("Cannot control with Calibrator; neither device is a mass flow controller.");
               }
            }
            // Polling runs only for a BASIS DUT and only around the wait; the finally stops it
            // even when the delay is cancelled.
            if (dut is BASISDevice) {
               await dut.StartPolling(true);
               await Left.StartPolling(true);
               await Right.StartPolling(true);
            }
            status.OnNext((CalStatus.Info, $"Waiting for {autoWait.TotalSeconds} seconds..."));
            try {
               await Task.Delay(autoWait, token);
            }
            finally {
               if (dut is BASISDevice) {
                  await dut.StopPolling();
                  await Left.StopPolling();
                  await Right.StopPolling();
               }
            }
         }
         else {
            // Manual mode skips the wait and polling and passes the DUT percent unscaled.
            await manual(setpointPercentDUT);
         }
      }

      public async Task<CalibrationReading> ReadDataConcurrentRetry(TimeSpan range, CalMeasMode mode, IDevice dut, double acceptableDUTVariancePercent,
            IObserver<(CalStatus, string)> status, double acceptableCalVariationPercent = DefaultAcceptableCalVariationPercent, CancellationToken token = default) {
         // Each attempt is a full ReadDataConcurrent, including its version and scale reads;
         // RetryHelper decides when to try again and reports through status.
         return await Commands.Calibration.RetryHelper(status, async () =>
            await ReadDataConcurrent(range, mode, dut, acceptableDUTVariancePercent, acceptableCalVariationPercent, token)
         );
      }

      public async Task<CalibrationReading> ReadDataConcurrent(TimeSpan range, CalMeasMode mode, IDevice dut, double acceptableDUTVariancePercent,
            double acceptableCalVariationPercent = DefaultAcceptableCalVariationPercent, CancellationToken token = default) {
         // The DUT version only selects the rounding length used by ReadData in Avg mode.
         var version = dut is BASISDevice b ? await b.ManufactureInfo.Read.ResultOrRun() : await ((Device)dut).ManufactureInfo.Read.ResultOrRun();
         // DUT and calibrator reads start together over the same range so they cover the same
         // interval; if either throws, such as the calibrator variation check, the whole call
         // faults.
         var readings = await Task.WhenAll(
            dut.Calibration.ReadData(range, token),
            ReadData(range, mode, version.Version, acceptableCalVariationPercent, token)
         );
         // Task.WhenAll keeps argument order, so index 0 is the DUT and 1 the calibrator.
         var (dutData, calData) = (readings[0], readings[1]);
         var mfscale = dut is BASISDevice b2 ? await b2.Measurement.ReadMassFlowScale() : await ((Device)dut).Measurement.ReadMassFlowScale();
         // acceptableDUTVariancePercent is passed on to CalibrationReading rather than checked
         // here.
         return new CalibrationReading(CalStandard.Cyvira, dutData, calData, mfscale, acceptableDUTVariancePercent);
      }

      public async Task<CalibrationReading.Data> ReadData(TimeSpan range, CalMeasMode mode, DeviceVersion dutVersion, double acceptableCalVariationPercent = DefaultAcceptableCalVariationPercent, CancellationToken token = default) {
         // Read without a unit, so the values come in the calibrators' own unit.
         var (scaleValue, scaleUnit) = (await ReadMassFlowScale()).Require("Mass Flow Scale");
         // A single MeasurementInfo is requested, so First() on each sample below takes that
         // measurement.
         var infos =
            new[] { new MeasurementInfo(5, scaleUnit.ID) }
            .ToImmutableList();
         var xs = await Task.WhenAll(Left.Measurement.ReadRange(infos, range, token), Right.Measurement.ReadRange(infos, range, token));
         var leftValues = (from x in xs[0] select x.First()).ToImmutableList();
         var rightValues = (from x in xs[1] select x.First()).ToImmutableList();
         var leftData = new CalibrationReading.Data(leftValues, scaleUnit, default, default, default);
         var rightData = new CalibrationReading.Data(rightValues, scaleUnit, default, default, default);
         // Checked whatever the mode, so Left or Right mode still needs both devices to agree;
         // with full scale 100 and 1%, averages 50.4 and 49.8 give 0.6, which passes.
         var delta = Math.Abs(leftData.Avg - rightData.Avg);
         var acceptableDelta = scaleValue * (acceptableCalVariationPercent / 100);
         if (delta > acceptableDelta) {
            throw new Exception($"The calibrator's variation was greater than {acceptableCalVariationPercent}%: actual ({delta}), acceptable ({acceptableDelta}).");
         }
         switch (mode) {
            case CalMeasMode.Avg: {
               // Zip pairs samples by index and stops at the shorter series.
               var avgData = (from xy in leftValues.Zip(rightValues, (x, y) => {
                  if (x.Info != y.Info) {
                     throw new Exception("Left and Right infos did not match exactly.");
                  }
                  var xv = x.ToReading().RequireValue("Measurement was not numeric.").Value.RequireValue("Value was missing.");
                  var yv = y.ToReading().RequireValue("Measurement was not numeric.").Value.RequireValue("Value was missing.");
                  var avg = (xv + yv) / 2;
                  // Target significant digits: 5 for the two named board revisions of a modern
                  // DUT, otherwise 4.
                  var targetLength = (dutVersion.IsModern && (((ModernDeviceVersion)dutVersion).BoardRev == "R23" ||
                                                              ((ModernDeviceVersion)dutVersion).BoardRev == "BASIS2")) ? 5 : 4;
                  // Counts integer digits of full scale: 200 gives floor(log10(200) + 1) =
                  // floor(3.30) = 3.
                  var digitsLeftOfDecimal = Math.Floor(Math.Log10(scaleValue) + 1);
                  var precision = (targetLength - digitsLeftOfDecimal);
                  // With target 4 and scale 200, precision is 1 and 123.456 becomes 123.5; a scale
                  // of 200000 gives -2, clamped to 0 decimals.
                  precision = precision >= 0 ? precision : 0;
                  var format = "N" + precision.ToString();
                  // Rounds by formatting and parsing back; both steps use the current culture.
                  var avg2 = Convert.ToDouble(avg.ToString(format));
                  // The averaged measurement keeps Left's Info, which equals Right's after the
                  // check above.
                  return new Data.Measurement(x.Info, typeof(double), (OptionRaw)Option.Some(avg2), NumUtil.ToStringFull(avg2, 0));
               } ) select xy).ToImmutableList();
               return new CalibrationReading.Data(avgData, scaleUnit, default, default, default);
            }
            case CalMeasMode.Left:
               return leftData;
            case CalMeasMode.Right:
               return rightData;
            default:
               throw new Exception($"Unexpected CalMeasMode ({mode})."); ;
         }
      }

      /// <summary>
      /// A BASIS device counts as controlling when its setpoint source is anything but NoSetpoint;
      /// another device needs a control type whose category is MassFlow.
      /// </summary>
      internal static async Task<bool> HasControl(IDevice device) {
         if (device is BASISDevice b) {
            return await b.Control.ReadSetpointSource.Run() != SetpointSource.NoSetpoint;
         }
         else {
            return (await ((Device)device).Control.ReadType.Run()).HasControl(out var s) && s.Category == Category.MassFlow;
         }
      }

      internal static async Task TakeOutOfControl(IDevice device) {
         if (device is BASISDevice b) {
            // The valve drive is set to OptimalCalibrationValveDrive, or 100 when that has no
            // value.
            await ((Commands.BASIS.Control)b.Control).SetValveDriveSetpoint(b.OptimalCalibrationValveDrive.HasValue(out var o) ? o : 100, true);
         }
         else {
            // A non-BASIS device gets ushort.MaxValue written under its own codes rather than a
            // setpoint through PercentSetpoint.
            await ((Device)device).Control.WriteReadSetpoint(new Data.Reading(0x25, 0x3E, (double)ushort.MaxValue));
         }
      }

      /// <summary>
      /// Wraps a percent into the setpoint reading used for every percent setpoint written in
      /// Control.
      /// </summary>
      internal static Reading PercentSetpoint(double value) {
         return new Reading(0x25, 0x3F, value);
      }
   }
}
