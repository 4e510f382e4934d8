/*
 * A WPF control that shows and edits one BASIS flow device's live readings and settings. Connect
 * wires the buttons and text boxes to device commands (tare, setpoint, valve drive, gas, totalizer
 * batch) and subscribes to the device's result streams, moved onto the UI thread, to fill text
 * fields and switch panels. Refresh only triggers reads; the values reach the screen through those
 * subscriptions. Connect must therefore run once, on the UI thread, before Refresh does anything.
 * Refreshing and RefreshRequest merge overlapping refreshes, and Close stops refresh steps that
 * have not yet started and signals Closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using FlowVision.Model;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cyvira.Core.Util;
using Telerik.Windows.Controls;
using Gas = Cyvira.Core.Data.Gas;
using Cyvira.Core.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Commands;
using Cyvira.WPF.Util;

// ReSharper disable RedundantExtendsListEntry

namespace FlowVision.Views
{
    public partial class BASISDeviceView : UserControl, IDuplicate, IClose
    {
        /// <summary>
        /// Statistic IDs matched against each data-frame entry and used for the mass-flow scale and
        /// unit reads.
        /// </summary>
        const int MassFlowID = FeatureProperties.Statistics.ID.MassFlow;
        const int TemperatureID = FeatureProperties.Statistics.ID.StreamTemp;
        const int ValveDriveID = FeatureProperties.Statistics.ID.ValveDrive;
        const int SetpointID = FeatureProperties.Statistics.ID.MassFlowSetpoint;
        const int BatchSizeID = 9;

        /// <summary>
        /// Set by Connect. Its header follows the device name, and the name handler checks it for
        /// null.
        /// </summary>
        RadPane Pane;

        /// <summary>
        /// None until Connect runs, and Refresh does nothing while it is None.
        /// </summary>
        Option<AppManagerFV> Manager;

        /// <summary>
        /// The dialog lookups in Connect match an open advanced dialog to this view by comparing
        /// this Unique instance with ==.
        /// </summary>
        readonly Locked<Option<Unique<BASISDevice>>> _Device = LockedUtil.Locked(Option<Unique<BASISDevice>>.None);
        public Option<Unique<BASISDevice>> Device => _Device.Value;
        
        /// <summary>
        /// Guards Connect so it can wire handlers and subscriptions only once.
        /// </summary>
        bool Connected;

        /// <summary>
        /// True while the setpoint box has keyboard focus and for 250 ms after it loses focus.
        /// While it is true, data frames leave the typed setpoint alone. ReadSetpoint results still
        /// overwrite it.
        /// </summary>
        bool EditingSetpoint;
        /// <summary>
        /// True while a Refresh runs. A second call made meanwhile only sets RefreshRequest.
        /// </summary>
        readonly Locked<bool> Refreshing = LockedUtil.Locked(false);
        readonly Locked<bool> RefreshRequest = LockedUtil.Locked(false);

        /// <summary>
        /// Stays false until a current-gas read reaches the normal path. Until then, filling or
        /// selecting in GasSelector from code does not write a gas to the device.
        /// </summary>
        bool InitialPassed;

        /// <summary>
        /// Close cancels this source. Refresh checks it before each step; it is not passed to the
        /// device calls.
        /// </summary>
        readonly CancellationTokenSource CancelSource = new CancellationTokenSource();
        /// <summary>
        /// Records that polling reported an error, so the return to normal polling triggers exactly
        /// one refresh.
        /// </summary>
        bool HadError = false;
        /// <summary>
        /// Replaced by the device's format-decimals reading and used for mass-flow and setpoint
        /// text.
        /// </summary>
        int FlowDecimalPlaces = 3;
            

        public BASISDeviceView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Throws if called off the UI thread or a second time. Panels that depend on the firmware
        /// are hidden here and shown later by the manufacture-info handler. Connect ends with a
        /// refresh that is not awaited, so it returns before any reads finish.
        /// </summary>
        public void Connect(AppManagerFV manager, RadPane pane, Unique<BASISDevice> unique)
        {
            Dispatcher.VerifyAccess();

            if (Connected)
            {
                throw new InvalidOperationException("UI already connected.");
            }
            Connected = true;
            Manager = manager;
            Pane = pane;

            _Device.Value = unique;
            var device = unique.Value;

            DeviceName.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText");
            // ShowUniqueChildWindow gets a predicate so it can find a dialog already open for this
            // same device.
            EditDevice.Click += (sender, e) =>
            {
                WPFUtil.ShowUniqueChildWindow<Dialogs.BASISDeviceAdvancedDialogNew>(x =>
                {
                   x.Connect(manager, unique, null);
                }, x => x.Device.HasValue(out var u) && u == unique);
            };
            // Opens the same dialog as EditDevice, but passes "Control" instead of null to its
            // Connect.
            EditSetpointRampButton.Click += (sender, e) =>
            {
                WPFUtil.ShowUniqueChildWindow<Dialogs.BASISDeviceAdvancedDialogNew>(x =>
                {
                   x.Connect(manager, unique, "Control");
                }, x => x.Device.HasValue(out var u) && u == unique);
            };
            DuplicateDevice.Click += (sender, e) => _OnDuplicate.OnNext(Unit.Default);
            // Shows errors and does not skip if another refresh is running. Whether a queued
            // follow-up runs is decided by the refresh already running (see Refresh).
            WPFUtil.ClickWait(RefreshDevice, async () =>
            {
                await Refresh(true, false);
            });
            WPFUtil.ClickWait(Tare, async () =>
            {
                await SafeExecute("Failed to tare.", async () =>
                {
                    await device.Flow.Tare();
                });
            });
            // The manufacture-info handler shows three of these for firmware 2.7.0 or later. The
            // valve-drive panel follows IsValveOverrideHold instead.
            ValveDriveSetpointPanel.Visibility = Visibility.Collapsed;
            Basis2MeasurementsPanel.Visibility = Visibility.Collapsed;
            SetpointRampPanel.Visibility = Visibility.Collapsed;
            ValveControlButton.Visibility = Visibility.Collapsed;

            WPFUtil.ClickWait(ResetTotalizerButton, async () =>
            {
                await device.Totalizer.Reset();
            });
            ValveControlButtonClose.Click += async (o, n) =>
            {
                // 0 % drive closes the valve and 100 % opens it fully. Errors from these menu
                // items are shown as messages.
                await SafeExecute("Failed to set valve drive.", async () =>
                {
                    await device.Control.SetValveDriveSetpoint(0, true);
                });
            };
            ValveControlButtonOpen.Click += async (o, n) =>
            {
                await SafeExecute("Failed to set valve drive.", async () =>
                {
                    await device.Control.SetValveDriveSetpoint(100, true);
                });
            };
            // The overload that takes only a bool is called with true for hold. The cancel item
            // and ClearValveDrive both call it with false, so they send the same command.
            ValveControlButtonHold.Click += async (o, n) =>
            {
                await SafeExecute("Failed to set valve drive.", async () =>
                {
                    await device.Control.SetValveDriveSetpoint(true);
                });
            };
            ValveControlButtonCancelClear.Click += async (o, n) =>
            {
                await SafeExecute("Failed to set valve drive.", async () =>
                {
                    await device.Control.SetValveDriveSetpoint(false);
                });
            };
            ClearValveDrive.Click += async (o, n) =>
            {
                await SafeExecute("Failed to set valve drive.", async () =>
                {
                    await device.Control.SetValveDriveSetpoint(false);
                });
            };
            WPFUtil.ClickWait(TotalizerBatchZero, async () =>
            {
                try
                {
                    await device.Totalizer.SetBatchSize(0);
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to read totalizer batch."), "Message");
                }
            });
            // Accepts any double. Text that does not parse shows a message and writes nothing.
            WPFUtil.ClickWait(TotalizerBatchApply, async () =>
            {
                try
                {
                    if (!TotalizerBatch.Text.ParseDouble().HasValue(out var batchValue))
                    {
                        manager.MessageManager.ShowOK("Totalizer Batch value must be a valid floating-point number.", "Message");
                        return;
                    }
                    await device.Totalizer.SetBatchSize(batchValue);
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to write totalizer batch."), "Message");
                }
            });
            // Any key shows the Apply button. Enter accepts only unsigned whole numbers, so text
            // such as 2.5 is ignored here but accepted by Apply.
            TotalizerBatch.KeyDown += async (o, n) =>
            {
                TotalizerBatchApply.Visibility = Visibility.Visible;
                if (n.Key == Key.Enter)
                {
                    if (TotalizerBatch.Text.ParseUInt().HasValue(out var batchValue))
                    {
                        await SafeExecute("Failed to write totalizer batch.", async () =>
                        {
                            await device.Totalizer.SetBatchSize(batchValue);
                        });
                    }
                }
            };
            // Static starting list, which is replaced once the device's gas table is read.
            GasSelector.ItemsSource = Cyvira.Core.Commands.BASIS.Gas.SelectableGasList;
            GasSelector.DisplayMemberPath = "Name";
            GasSelector.SelectedValuePath = "ID";

            // A new table replaces the items. The old selection is put back only if a gas with the
            // same ID is in the new table, and the old Gas object is reused rather than the
            // table's entry.
            device.Gas.ReadTable.Results.ObserveOnWPF().Subscribe(x =>
            {
                var selection = GasSelector.SelectedItem;
                GasSelector.ItemsSource = x;
                GasSelector.DisplayMemberPath = "Name";
                GasSelector.SelectedValuePath = "ID";
                if (selection != null)
                {
                    if (selection is Gas selectedGas && x.Any((z) => z.ID == selectedGas.ID))
                    {
                        GasSelector.SelectedItem = selectedGas;
                    }
                }
            });
            // If the gas ID is above 5 and the BASIS-2 panel is hidden (firmware below 2.7.0, or
            // version not yet read), the list shrinks to that single gas. That is the matching
            // locked-list entry, or else the reported gas. Example: ID 7 on such a device gives a
            // one-item list, and InitialPassed stays unchanged.
            device.Gas.ReadCurrent.Results.ObserveOnWPF().Subscribe((x) =>
            {
                if (x.ID > 5 && Basis2MeasurementsPanel.Visibility != Visibility.Visible)
                {
                    var list = Cyvira.Core.Commands.BASIS.Gas.LockedGasList.ToList();
                    GasSelector.ItemsSource = list.Any(z => z.ID == x.ID) ? new Gas[] { list.First((g) => g.ID == x.ID) } : new Gas[] { x };
                    GasSelector.SelectedIndex = 0;
                    return;
                }

                // Selects the reported gas only if nothing is selected, then turns on gas writes.
                if (GasSelector.SelectedItem == null)
                {
                    GasSelector.SelectedItem = x;
                }
                InitialPassed = true;
            });
            // Once InitialPassed is set, every selection change writes the gas, including changes
            // made by the subscriptions in this method.
            GasSelector.SelectionChanged += async (ss, ee) =>
            {
                if (InitialPassed)
                {
                   if (GasSelector.SelectedItem is Gas g)
                    {
                        await SafeExecute("Failed to write gas.", async () =>
                        {
                            await device.Gas.WriteCurrent(g);
                        });
                    } 
                }
                
            };
            Setpoint.GotKeyboardFocus += async (o, n) =>
            {
                EditingSetpoint = true;
            };
            // The 250 ms delay stops data frames from replacing the typed value just as focus
            // moves away, for example to the Apply button.
            Setpoint.LostKeyboardFocus += async (o, n) =>
            {
                await Task.Delay(250);
                EditingSetpoint = false;
            };
            // Any key shows Apply. Enter writes only if the text parses as a double; other text is
            // ignored without a message.
            Setpoint.KeyDown += async (o, n) =>
            {
                ApplySetpoint.Visibility = Visibility.Visible;
                if (n.Key == Key.Enter)
                {
                    if (Setpoint.Text.ParseDouble().HasValue(out var setpoint))
                    {
                        await SafeExecute("Failed to apply setpoint.", async () =>
                        {
                            await device.Control.WriteReadSetpoint(setpoint);
                        });
                    }
                }
            };
            WPFUtil.ClickWait(ApplySetpoint, async () =>
            {
                if (Setpoint.Text.ParseDouble().HasValue(out var setpoint))
                {
                    await SafeExecute("Failed to apply setpoint.", async () =>
                    {
                        await device.Control.WriteReadSetpoint(setpoint);
                    });
                }
            }, TimeSpan.FromMilliseconds(250));
            // The range is not checked here. Any failure of the device call is reported with the
            // percentage message.
            ApplyValveDrive.Click += async (o, n) =>
            {
                if (ValveDriveSetpoint.Text.ParseDouble().HasValue(out var drive))
                {
                    await SafeExecute("Valve drive must be a percentage between 0-100.", async () =>
                    {
                        await device.Control.SetValveDriveSetpoint(drive, true);
                    });
                }
            };
            WPFUtil.ClickWait(ZeroSetpoint, async () =>
            {
                await SafeExecute("Failed to zero setpoint.", async () =>
                {
                    await device.Control.WriteReadSetpoint(0);
                });
            }, TimeSpan.FromMilliseconds(250));
            // Looked up once. The "as" cast gives null if a resource is missing or is not a Brush.
            var successBrush = App.Current.TryFindResource("CyviraSuccess") as Brush;
            var errorBrush = App.Current.TryFindResource("CyviraError") as Brush;
            // Red on a polling error, green otherwise. A sequence of error, error, ok sets
            // HadError once and runs one quiet refresh on the ok, which reloads values missed
            // during the outage.
            device.PollingStatus.ObserveOnWPF().Subscribe(status =>
            {
                StatusLight.Background = status is DevicePollingError ? errorBrush : successBrush;
                if (status is DevicePollingError && !HadError)
                {
                    HadError = true;
                }

                if (HadError && !(status is DevicePollingError))
                {
                    Refresh(false, true);
                    HadError = false;
                }
            }).DisposeOnClose(this);

            // A version of 2.7.0 or later also changes gas handling, because the current-gas
            // handler checks whether Basis2MeasurementsPanel is visible.
            device.ManufactureInfo.Read.Results.ObserveOnWPF().Subscribe(x =>
            {
                Model.Text = x.Model.ToString();
                Serial.Text = x.Serial.ToString();
                Version.Text = x.Version.Original.ToString();
                if (x.Version.AtLeast(2, 7, 0))
                {
                    Basis2MeasurementsPanel.Visibility = Visibility.Visible;
                    SetpointRampPanel.Visibility = Visibility.Visible;
                    ValveControlButton.Visibility = Visibility.Visible;
                }
            }).DisposeOnClose(this);

            // Fills the fields only when the scale carries a unit. A full scale of 10 gives range
            // text "0-10".
            device.Measurement.ReadScale.Results(new MeasurementInfo(MassFlowID, default)).ObserveOnWPF().Subscribe(x =>
            {
                if (x.Info.Unit.HasValue(out var unitOfMeasure))
                {
                    FullScale.Text = x.Value.HasValue(out var fs) ? fs.ToString() + " " + unitOfMeasure.DisplayName : string.Empty;
                
                    // The default-unit handler below also sets SetpointUnit, to "Setpoint (unit)".
                    // Whichever result arrives last wins.
                    SetpointUnit.Text = unitOfMeasure.DisplayName;
                    SetpointRange.Text = string.Format("0-{0}", fs);
                }
            }).DisposeOnClose(this);

            // Reformats the values already shown so the new decimal count takes effect without
            // waiting for the next frame. Text that does not parse as a double is left as it is.
            device.DataFrame.ReadFormatDecimals.Results.ObserveOnWPF().Subscribe((x) =>
            {

                FlowDecimalPlaces = x;

                if (double.TryParse(MassFlowTB.Text, out var mass))
                {
                    MassFlowTB.Text = mass.ToStringFull(FlowDecimalPlaces);
                }

                if (double.TryParse(Setpoint.Text, out var set))
                {
                    Setpoint.Text = set.ToStringFull(FlowDecimalPlaces);
                }
            }).DisposeOnClose(this);

            // Each statistic is looked up by ID; the Any check comes first so FirstOrDefault never
            // returns null. Entries that are missing or have no raw value leave their text
            // unchanged. "N2" turns 21.456 into "21.46", with group separators.
            device.DataFrame.Read.Results.ObserveOnWPF().Subscribe(x =>
            {
                if (x.Data.Any(z => z.Info.Statistic.ID == MassFlowID))
                {
                    if (x.Data.FirstOrDefault(y => y.Info.Statistic.ID == MassFlowID).Value.HasValueRaw(out var m))
                    {
                        MassFlowTB.Text = ((double)m).ToStringFull(FlowDecimalPlaces);
                    }
                }
                if (x.Data.Any(z => z.Info.Statistic.ID == TemperatureID))
                {
                    if (x.Data.FirstOrDefault(y => y.Info.Statistic.ID == TemperatureID).Value.HasValueRaw(out var t))
                    {
                        TemperatureTB.Text = ((double)t).ToString("N2");
                    }
                }
                if (x.Data.Any(z => z.Info.Statistic.ID == ValveDriveID))
                {
                    if (x.Data.FirstOrDefault(y => y.Info.Statistic.ID == ValveDriveID).Value.HasValueRaw(out var v))
                    {
                        ValveDriveTB.Text = ((double)v).ToString("N2");
                    }
                }

                // A device setpoint of 0 hides the zero button. Apply is hidden because the box
                // now holds the device's own value.
                if (!EditingSetpoint)
                {
                    if (x.Data.Any(z => z.Info.Statistic.ID == SetpointID))
                    {
                        if (x.Data.FirstOrDefault(y => y.Info.Statistic.ID == SetpointID).Value.HasValueRaw(out var s))
                        {
                            Setpoint.Text = ((double)s).ToStringFull(FlowDecimalPlaces);
                            ZeroSetpoint.Visibility = (double)s == 0 ? Visibility.Collapsed : Visibility.Visible;
                            ApplySetpoint.Visibility = Visibility.Collapsed;
                        }
                    }
                }

                // Batch size uses one decimal ("N1"). The unit text is set separately, so it can
                // update even when there is no value.
                if (x.Data.Any(z => z.Info.Statistic.ID == BatchSizeID))
                {
                    var batchMeasurement = x.Data.FirstOrDefault(y => y.Info.Statistic.ID == BatchSizeID);
                    if (batchMeasurement.Value.HasValueRaw(out var batchSize))
                    {
                        TotalVolumeTB.Text = ((double)batchSize).ToString("N1");
                    }
                    if (batchMeasurement.Info.Unit.HasValue(out var unitOfMeasure))
                    {
                        TotalVolumeUnitTB.Text = unitOfMeasure.Name;
                    }
                }
                

            }).DisposeOnClose(this);

            device.Measurement.ReadDefaultUnit.Results(FeatureProperties.Statistics.Find(MassFlowID)).ObserveOnWPF().Subscribe((x) =>
            {
                MassFlowUnitTB.Text = x.DisplayName;
                SetpointUnit.Text = "Setpoint (" + x.DisplayName + ")";
            }).DisposeOnClose(this);

            // This path does not check EditingSetpoint.
            device.Control.ReadSetpoint.Results.ObserveOnWPF().Subscribe(x =>
            {
                if (x.Value.HasValue(out var set))
                {
                    Setpoint.Text = (set).ToStringFull(FlowDecimalPlaces);
                    ZeroSetpoint.Visibility = set == 0 ? Visibility.Collapsed : Visibility.Visible;
                    ApplySetpoint.Visibility = Visibility.Collapsed;
                }
            }).DisposeOnClose(this);

            // Hold mode swaps the two panels: the valve-drive entry appears and the flow-setpoint
            // entry hides.
            device.Control.IsValveOverrideHold.Results.ObserveOnWPF().Subscribe(x =>
            {
                ValveDriveSetpointPanel.Visibility = x ? Visibility.Visible : Visibility.Collapsed;
                SetpointPanel.Visibility = x ? Visibility.Collapsed : Visibility.Visible;
            }).DisposeOnClose(this);

            device.Control.ReadValveDriveSetpoint.Results.ObserveOnWPF().Subscribe(x =>
            {
                if (x.Value.HasValue(out var v))
                {
                    ValveDriveSetpoint.Text = v.ToStringFull(0);
                    ValveDriveSetpointUnit.Text = "%";
                }
            }).DisposeOnClose(this);

            // Item1 is the rate measurement and Item2 the time unit. A missing or zero rate shows
            // "None". Rate 5, unit "L", time unit "s" gives "5 L / s".
            device.Control.ReadSetpointMaxRampRate.Results.ObserveOnWPF().Subscribe(x =>
            {
                SetpointRampRateTB.Text = x.Item1.Value.HasValue(out var rate) && rate > 0 ? $"{rate.ToStringFull(0)} {(x.Item1.Info.Unit.HasValue(out var unit) ? unit.Name : "")} / {x.Item2.Name}" : "None";
            }).DisposeOnClose(this);

            // A double value is shown with zero decimals; any other value type shows the device's
            // original text. The zero button shows only for a positive double or int. Raw 0.0
            // hides it, and raw int 12 shows it.
            device.Totalizer.ReadBatchSize.Results.ObserveOnWPF().Subscribe(x =>
            {
                TotalizerBatch.Text = x.Value.HasValueRaw(out object raw) && raw is double v ? v.ToStringFull(0) : x.Original;
                TotalizerBatchUnit.Text = x.Info.Unit.HasValue(out var unit) ? unit.Name : "";
                TotalizerBatchZero.Visibility = x.Value.HasValueRaw(out object z) ? (z is double d ? (d > 0 ? Visibility.Visible : Visibility.Collapsed) : (z is int i ? (i > 0 ? Visibility.Visible : Visibility.Collapsed) : Visibility.Collapsed)) : Visibility.Collapsed;
            }).DisposeOnClose(this);

            // Fires on every read, even when the gas is unchanged, so the selector keeps following
            // the device.
            device.Gas.ReadCurrent.ResultsWithDuplicates.ObserveOnWPF().Subscribe(x =>
            {
                GasSelector.SelectedItem = x;
            }).DisposeOnClose(this);

            // Keeps the pane header and the label on the device name, or its default name.
            device.NameChanges.ObserveOnWPF().Subscribe(x =>
            {
                if (Pane != null)
                {
                    Pane.Header = device.NameOrDefault;
                }
                DeviceName.Text = device.NameOrDefault;
            }).DisposeOnClose(this);

            Refresh(false, true);
        }

        /// <summary>
        /// Does nothing until Connect has run. A call made during a refresh only sets
        /// RefreshRequest. After that refresh finishes, the flag is cleared, and a quiet follow-up
        /// runs only if the finishing call had skipIfAlreadyActive false. So if a click arrives
        /// during the refresh Connect started (skip true), no follow-up refresh runs.
        /// </summary>
        public async Task Refresh(bool showErrors, bool skipIfAlreadyActive)
        {
            if (Device.Map(x => x.Value).HasValue(out var device) && Manager.HasValue(out var manager))
            {
                if (Refreshing.Value)
                {
                    RefreshRequest.Value = true;
                    return;
                }

                try
                {
                    Refreshing.Value = true;
                    Loading.Visibility = Visibility.Visible;

                    var errors = new List<Exception>();

                    // Runs one read on the thread pool and collects its exception rather than
                    // stopping the sequence. After Close cancels, every remaining step returns at
                    // once.
                    async Task SafeAction(Func<Task> body)
                    {
                        try
                        {
                            if (CancelSource.IsCancellationRequested)
                            {
                                return;
                            }
                            await Task.Run(body);
                        }
                        catch (Exception e)
                        {
                            errors.Add(e);
                        }
                    };

                    // When the device is gone, the method returns quietly. The finally block still
                    // clears the loading state, but the pending-request check is skipped.
                    if (!await device.Exists())
                    {
                        return;
                    }

                    // Batch size, ramp rate and valve-drive setpoint are read only for firmware
                    // 2.8.0 or later. A 2.7.x device shows the ramp and valve controls, but these
                    // reads are not requested here.
                    await SafeAction(async () =>
                    {
                        var info = await device.ManufactureInfo.Read.ResultOrRun(TimeSpan.FromSeconds(5));
                        if (info.Version.AtLeast(2, 8, 0))
                        {
                            await device.Totalizer.ReadBatchSize.Run();
                            await device.Control.ReadSetpointMaxRampRate.Run();
                            await device.Control.ReadValveDriveSetpoint.Run();
                        }
                    });
                    // Unlike the other steps, the current gas uses Run rather than ResultOrRun.
                    await SafeAction(async () =>
                    {
                        await device.Gas.ReadCurrent.Run();
                    });

                    await SafeAction(async () =>
                    {
                        await device.Measurement.ReadScale.ResultOrRun(new MeasurementInfo(MassFlowID, default), TimeSpan.FromSeconds(5));
                    });

                    await SafeAction(async () =>
                    {
                        await device.DataFrame.Read.ResultOrRun(TimeSpan.FromSeconds(5));
                    });

                    await SafeAction(async () =>
                    {
                        await device.Control.ReadSetpoint.ResultOrRun(TimeSpan.FromSeconds(5));
                    });

                    // Also refreshes the first open advanced dialog, whichever device it is
                    // connected to.
                    if (App.Current.Windows.OfType<Dialogs.BASISDeviceAdvancedDialogNew>().FirstOrNone().HasValue(out var dialog))
                    {
                        await dialog.Refresh();
                    }

                    // Errors are collected in every case but shown only when showErrors is set.
                    if (showErrors && errors.Any())
                    {
                        manager.MessageManager.ShowOK(new AggregateException(errors).CombinedMessage("Failed to refresh all device settings.") + Environment.NewLine + "Check the connection to the device.", "Message");
                    }
                }
                finally
                {
                    // Runs on every exit, including the early return and exceptions, so a failed
                    // refresh never blocks later ones.
                    Loading.Visibility = Visibility.Collapsed;
                    Refreshing.Value = false;
                }

                if (RefreshRequest.Value)
                {
                    RefreshRequest.Value = false;
                    if (!skipIfAlreadyActive)
                    {
                        Refresh(false, true);
                    }
                }
            }
        }

        /// <summary>
        /// Shows any exception under the given header through App.MessageManager, not the manager
        /// given to Connect, and never rethrows. Callers can therefore await it from event
        /// handlers.
        /// </summary>
        internal static async Task SafeExecute(string header, Func<Task> body)
        {
            try
            {
                await body();
            }
            catch (Exception e)
            {
                App.MessageManager.ShowOK(e.CombinedMessage(header), "Message");
            }
        }

        /// <summary>
        /// Raised by the Duplicate button with no data; subscribers carry out the duplication.
        /// </summary>
        readonly Subject<Unit> _OnDuplicate = new Subject<Unit>();
        public IObservable<Unit> OnDuplicate => _OnDuplicate.AsObservable();

        readonly Subject<Unit> _Closed = new Subject<Unit>();
        public IObservable<Unit> Closed => _Closed.AsObservable();

        public Locked<bool> ForceClose { get; } = LockedUtil.Locked(false);

        /// <summary>
        /// Cancels refresh steps that have not yet started and notifies Closed subscribers. Always
        /// returns true.
        /// </summary>
        public bool Close()
        {
            CancelSource.Cancel();
            _Closed.OnNext(Unit.Default);
            return true;
        }
    }
}
