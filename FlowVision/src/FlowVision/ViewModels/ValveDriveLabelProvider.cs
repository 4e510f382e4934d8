/*
 * Gives SciChart numeric tick labels a green foreground. CreateDataContext makes a fresh
 * ValveDriveLabelViewModel and passes it through UpdateDataContext. That method lets the base
 * class fill in the numeric label, then sets the brush.
 */
using System;
using System.Windows.Media;
using SciChart.Charting.Visuals.Axes.LabelProviders;

namespace FlowVision.ViewModels
{
    public class ValveDriveLabelProvider : NumericLabelProvider
    {
        public override ITickLabelViewModel CreateDataContext(IComparable dataValue)
        {
            return UpdateDataContext(new ValveDriveLabelViewModel(), dataValue);
        }

        public override ITickLabelViewModel UpdateDataContext(ITickLabelViewModel labelDataContext, IComparable dataValue)
        {
            base.UpdateDataContext(labelDataContext, dataValue);
            // The cast expects a context made by CreateDataContext; any other type throws
            // InvalidCastException.
            ValveDriveLabelViewModel viewModel = (ValveDriveLabelViewModel)labelDataContext;
            viewModel.Foreground = _greenBrush;

            return viewModel;
        }

        /// <summary>
        /// Every label from this provider shares one brush instance.
        /// </summary>
        private Brush _greenBrush = new SolidColorBrush(Colors.Green);
    }
}

namespace FlowVision.ViewModels
{
    public class ValveDriveLabelViewModel : DefaultTickLabelViewModel
    {
        public Brush Foreground { get; set; }
    }
}
