/*
 * Holds the editable settings of one chart line, each in its own signal. Setting a property writes
 * to its signal, and each ...Changes observable exposes that signal's values. Changes merges all
 * four streams, so a listener on the series hears any edit.
 */
using System;
using System.Drawing;
using Cyvira.Core.Timing;
using Cyvira.Core.Values;

namespace Cyvira.Core.Charts
{
    /// <summary>
    /// One plotted line of a chart: a named numeric value drawn in a colour.
    /// </summary>
    public class ChartSeries : IChange
    {
        private readonly Signal<string> _Name;
        private readonly Signal<UserValue<double>> _Value;
        private readonly Signal<Color> _Color;
        private readonly Signal<bool> _AutoGenerateName;

        /// <summary>
        /// Changes is built anew on each read, combining the name, value, colour and auto-name
        /// streams.
        /// </summary>
        public Changes Changes => new Changes()
            .With(NameChanges)
            .With(ValueChanges)
            .With(ColorChanges)
            .With(AutoGenerateNameChanges);

        public string Name { get => _Name.Value; set => _Name.Value = value; }
        public IObservable<string> NameChanges => _Name.Values;

        public UserValue<double> Value { get => _Value.Value; set => _Value.Value = value; }
        public IObservable<UserValue<double>> ValueChanges => _Value.Values;

        public Color Color { get => _Color.Value; set => _Color.Value = value; }
        public IObservable<Color> ColorChanges => _Color.Values;

        /// <summary>
        /// Stored and signalled like the other settings; nothing in this class derives Name from
        /// it.
        /// </summary>
        public bool AutoGenerateName { get => _AutoGenerateName.Value; set => _AutoGenerateName.Value = value; }
        public IObservable<bool> AutoGenerateNameChanges => _AutoGenerateName.Values;

        public ChartSeries(string name, UserValue<double> value, Color color, bool autoGenerateName)
        {
            _Name = name.Signal();
            _Value = value.Signal();
            _Color = color.Signal();
            _AutoGenerateName = autoGenerateName.Signal();
        }
    }
}
