/*
 * Lets a user edit a time span as separate text fields for days, hours, minutes and seconds, and
 * reads or writes them together as one value through the TimeSpan property.
 */
using System;
using System.Windows.Controls;

using Cyvira.Core.Util;

namespace Cyvira.WPF.Views
{
    public partial class TimeSpanSelector : UserControl
    {
        public TimeSpanSelector() {
            InitializeComponent();
        }

        public Option<System.TimeSpan> TimeSpan {
            get {
                // A field that doesn't parse counts as zero, so blank or bad input still gives a
                // span.
                var d = Days.Text.ParseDouble().Or(() => 0d);
                var h = Hours.Text.ParseDouble().Or(() => 0d);
                var m = Mins.Text.ParseDouble().Or(() => 0d);
                var s = Secs.Text.ParseDouble().Or(() => 0d);

                return (Option<System.TimeSpan>)System.TimeSpan.Zero.AddDays(d).AddHours(h).AddMinutes(m).AddSeconds(s);
            }
            set {
                // An empty option shows zero in every field.
                var timeSpan = value.Or(() => System.TimeSpan.Zero);

                Days.Text = timeSpan.Days.ToString();
                Hours.Text = timeSpan.Hours.ToString();
                Mins.Text = timeSpan.Minutes.ToString();
                Secs.Text = timeSpan.FractionalSeconds().ToStringPlaces(3);
            }
        }
    }
}
