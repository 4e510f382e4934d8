/*
 * Builds a per-channel analog input editor and publishes the user's choices as an option holding
 * an immutable list. Connect must be called once, on the UI thread. It builds one row per channel,
 * each with range, 4 to 20 mA and differential controls, starting from the selected device's
 * AnalogConfig or from defaults. Each row's handlers rewrite that channel's slot in
 * CurrentConfigs, which starts with every slot None. Apply publishes only when every slot holds a
 * value, and Cancel publishes the default option.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Collections.Immutable;
using System.Reactive.Subjects;
using Cyvira.WPF.Util;
using Cyvira.Core.Util;
using Cyvira.Core.Data;
using Cyvira.Core.References;
using Cyvira.Core.CustomValues;
using Option = Cyvira.Core.Util.Option;
using Cyvira.Core.Services;
using static Cyvira.Core.Util.ObjectUtil;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MaterialDesignThemes.Wpf;
using Cyvira.Core.IO;
using System.Linq;

namespace Cyvira.WPF.Views.Dialogs {
	public partial class AnalogIOConfigDialog : Window {
		public IObservable<Option<ImmutableList<AnalogIOConfigResult>>> Result => _Result.OnTaskPool();
		private readonly Subject<Option<ImmutableList<AnalogIOConfigResult>>> _Result = new();


		/// <summary>
		/// Makes Connect throw on a second call, so handlers and rows are built only once per
		/// dialog.
		/// </summary>
		private bool Connected;
		/// <summary>
		/// One slot per channel, in the same order as the configs; a None slot means that row has
		/// not stored a selected range yet.
		/// </summary>
		private List<Option<AnalogIOConfigResult>> CurrentConfigs = new();


		public AnalogIOConfigDialog() {
			this.InitializeComponent();
		}

		public void Connect(AppManagerWPF manager, Option<IODevice> selected = default) {
			// Throws unless called on the dialog's own thread, since Connect creates and edits
			// controls.
			Dispatcher.VerifyAccess();

			if (Connected) throw new InvalidOperationException("UI already connected.");
			Connected = true;

			selected.IfSome(x => IODeviceName.Content = x.Name);
			// Without a device, each of the IODevice.MAX_AI channels gets a 0 to 5 VDC,
			// non-differential default. With a device, its own AnalogConfig list sets both the row
			// count and the starting values.
			NoAnalogInputsPanel(selected.Match(() => ImmutableList.ToImmutableList(Enumerable.Range(0, IODevice.MAX_AI).Select(_ => new AnalogConfig(AnalogRangeCode.ZeroToFive, false))), x => x.AnalogConfig));


			FourTwentyWiring.Click += (sender, e) => WPFUtil.ShowUniqueChildWindow<FourTwentyWiring>();
			// Publishes the default option instead of a config list, so subscribers can tell a
			// cancel from an apply.
			Cancel.Click += (sender, e) => _Result.OnNext(default);

			Apply.ClickWait(async () => await TaskUtil.From(() => {
				try {
					// ensure that all the results are in
					if (CurrentConfigs.Any() && !CurrentConfigs.Any(x => !x.HasValue(out _))) {
						var configs = CurrentConfigs.Somes().ToImmutableList();
						// The check above already rejected any None, so the count equals the
						// number of rows; this throws only when that differs from IODevice.MAX_AI.
						if (configs.Count != IODevice.MAX_AI) throw new Exception("Expected exactly (16) analog input configs.");

						_Result.OnNext(configs);
					} else {
						manager.MessageManager.ShowOK("Wait for UI to load.", "Message");
					}
				} catch (Exception ex) {
					manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to apply changes."), "Message");
				}
			}));


			void NoAnalogInputsPanel(ImmutableList<AnalogConfig> configs) {
				LoadingProgress.Visibility = Visibility.Collapsed;

				if (!configs.Any()) {
					NoAnalogInputs.Visibility = Visibility.Visible;
				} else {
					// Sizes the list to the channel count so each row can write its own slot by
					// index.
					CurrentConfigs = Enumerable.Repeat(Option<AnalogIOConfigResult>.None, configs.Count).ToList();

					// add a control for each channel
					AnalogInputConfigs.Children.Clear();
					// Each iteration captures its own index, so the handlers below write only this
					// channel's slot.
					foreach ((AnalogConfig config, int index) in configs.WithIndices()) {
						var panel = new StackPanel { Orientation = Orientation.Horizontal };
						if (index > 0) panel.Margin = new Thickness(0, 15, 0, 0);

						var label = new Label { Content = $"Channel {index + 1}", VerticalAlignment = VerticalAlignment.Bottom, Margin = new(0, 0, 0, 5) };


						var range = new ComboBox {
							MinWidth = 150,
							Margin = new(20, 0, 0, 0)
						};
						range.SetValue(HintAssist.HintProperty, "Range");
						range.SetItemsSource(new[] {
							ObjectUtil.Named(AnalogRangeCode.ZeroToTen, "0 to 10 VDC"),
							ObjectUtil.Named(AnalogRangeCode.NegTenToTen, "-10 to 10 VDC"),
							ObjectUtil.Named(AnalogRangeCode.ZeroToFive, "0/1 to 5 VDC"),
							ObjectUtil.Named(AnalogRangeCode.NegFiveToFive, "-5 to 5 VDC"),
							ObjectUtil.Named(AnalogRangeCode.ZeroToTwo, "0 to 2 VDC"),
							ObjectUtil.Named(AnalogRangeCode.NegTwoToTwo, "-2 to 2 VDC"),
							ObjectUtil.Named(AnalogRangeCode.ZeroToOne, "0 to 1 VDC"),
							ObjectUtil.Named(AnalogRangeCode.NegOneToOne, "-1 to 1 VDC"),
						});


						var fourTwentyLabel = new Label { Content = "4 to 20 mA", VerticalAlignment = VerticalAlignment.Bottom, Margin = new(20, 0, 0, 5) };
						// Starts checked only when a custom numeric value already has this
						// channel's FourTwentyName, using the 1-based channel number; with no
						// device it starts unchecked.
						var fourTwentyToggle = new ToggleButton {
							VerticalAlignment = VerticalAlignment.Bottom,
							Margin = new(20, 0, 0, 0),
							IsChecked = selected.Match(() => false, ioDevice => manager.CustomValueManager.CustomNumericValues.TryFind(x => x.Value.Name == FourTwentyName(ioDevice, index + 1)).HasValue(out _))
						};


						var diffLabel = new Label { Content = "Differential", VerticalAlignment = VerticalAlignment.Bottom, Margin = new(20, 0, 0, 5) };
						var diffToggle = new ToggleButton { VerticalAlignment = VerticalAlignment.Bottom, Margin = new(20, 0, 0, 0), IsChecked = config.IsDifferential };


						// Attached before the starting SelectedValue is set below, so that
						// assignment both stores the config and shows or hides the 4 to 20 mA
						// controls for the starting range.
						range.SelectionChanged += (sender, e) => {
							UpdateConfig();

							if (range.SelectedValue is AnalogRangeCode kind) {
								fourTwentyLabel.Visibility = kind == AnalogRangeCode.ZeroToFive ? Visibility.Visible : Visibility.Collapsed;
								fourTwentyToggle.Visibility = kind == AnalogRangeCode.ZeroToFive ? Visibility.Visible : Visibility.Collapsed;
							}
						};

						// If RangeCode matches none of the listed items, no item is selected and
						// this channel's slot stays None.
						range.SelectedValue = config.RangeCode;

						fourTwentyToggle.Checked += (sender, e) => UpdateConfig();
						fourTwentyToggle.Unchecked += (sender, e) => UpdateConfig();

						diffToggle.Checked += (sender, e) => UpdateConfig();
						diffToggle.Unchecked += (sender, e) => UpdateConfig();

						UpdateConfig();


						void UpdateConfig() {
							// The 4 to 20 mA flag only counts on the ZeroToFive range, so a toggle
							// left on after switching to another range is stored as false.
							if (range.SelectedValue is AnalogRangeCode kind) CurrentConfigs[index] = new AnalogIOConfigResult(new AnalogConfig(kind, diffToggle.IsChecked.GetValueOrDefault()), kind == AnalogRangeCode.ZeroToFive && fourTwentyToggle.IsChecked.GetValueOrDefault());
						}


						panel.Children.Add(label);
						panel.Children.Add(range);
						panel.Children.Add(fourTwentyLabel);
						panel.Children.Add(fourTwentyToggle);
						panel.Children.Add(diffLabel);
						panel.Children.Add(diffToggle);
						AnalogInputConfigs.Children.Add(panel);
					}
				}
			}
		}


		/// <summary>
		/// Channel is 1-based; for a device named Pump and channel 3 this gives "Pump Ch 3 mA".
		/// </summary>
		public static string FourTwentyName(IODevice ioDevice, int channel) => $"{ioDevice.Name} Ch {channel} mA";
	}

	/// <summary>
	/// One channel's chosen analog config plus whether it is read as 4 to 20 mA; Structure returns
	/// both as a tuple.
	/// </summary>
	public class AnalogIOConfigResult : Structural {
		public AnalogConfig AnalogConfig { get; }
		public bool FourTwenty { get; }

		public override object Structure => (AnalogConfig, FourTwenty);

		public AnalogIOConfigResult(AnalogConfig analogConfig, bool fourTwenty) {
			(AnalogConfig, FourTwenty) = (analogConfig, fourTwenty);
		}
	}
}
