using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Cyvira.Core.Util;
using MaterialDesignThemes.Wpf;

namespace Cyvira.WPF.Views
{
    public partial class DateSelector : UserControl
    {
        Option<DateTime> _Selected;
        public Option<DateTime> Selected
        {
            get => this._Selected;
            set
            {
                // Stored values are cut to midnight, so any time of day passed in is dropped and
                // later compares see only the day.
                this._Selected = value.Map(x => x.Date);
                if (this._Selected.HasValue(out var time))
                {
                    this.DateText.Content = time.ToString("yyyy/MM/dd");
                    this.DateText.FontStyle = System.Windows.FontStyles.Normal;
                    this.DateText.Opacity = 1;
                }
                else
                {
                    // With no value the label shows a dimmed italic placeholder instead of a date.
                    this.DateText.Content = "Select a date";
                    this.DateText.FontStyle = System.Windows.FontStyles.Italic;
                    this.DateText.Opacity = .5;
                }
            }
        }

        public DateSelector()
        {
            InitializeComponent();

            // this is a workaround for a bug in the Calendar control where it keeps the mouse capture and stops responding
            this.Calendar.GotMouseCapture += (sender, e) =>
            {
                if (e.OriginalSource is UIElement element)
                {
                    // we detect these specifc elements and when they are clicked, we release captures, thus preventing the issue that occurs
                    if (element is CalendarDayButton || element is CalendarItem) element.ReleaseMouseCapture();
                }
            };
        }

        void DialogOpened(object sender, DialogOpenedEventArgs e)
        {
            // With no selection the calendar keeps whatever date it last held.
            if (this.Selected.HasValue(out var time)) this.Calendar.SelectedDate = time;
        }

        void DialogClosed(object sender, DialogClosingEventArgs e)
        {
            // Only the "Apply" parameter commits the choice; any other close leaves Selected
            // unchanged. An empty calendar selection clears it.
            if (e.Parameter is string s && s == "Apply") this.Selected = Option.FromNullable(this.Calendar.SelectedDate);
        }
    }
}
