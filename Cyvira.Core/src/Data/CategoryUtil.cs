/*
 * Maps a data category to the .NET type its values use. Numeric measurement categories map to
 * Option<double>, time categories map to TimeSpan and the date category to DateTime. Status and
 * temperature-source categories map to their own types, and Int and String map to Option<int> and
 * string.
 */
using System;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public static class CategoryUtil {
    /// <summary>
    /// UserTime maps to TimeSpan and not DateTime; only UserDate yields DateTime.
    /// </summary>
    public static Type InferType(this Data.Category source) {
        switch (source) {
            case Data.Category.Pressure:
            case Data.Category.Temperature:
            case Data.Category.VolumetricFlow:
            case Data.Category.MassFlow:
            case Data.Category.TrueMassFlow:
            case Data.Category.OPMVolumetricFlow:
            case Data.Category.OPMTrueMassFlow:
            case Data.Category.OPMTotalVolumetricFlow:
            case Data.Category.OPMTotalMassFlow:
            case Data.Category.OPMDensity:
            case Data.Category.OPMStdVolumetricFlow:
            case Data.Category.Volume:
            case Data.Category.Mass:
            case Data.Category.TrueMass:
            case Data.Category.ValveDrive:
            case Data.Category.Fraction:
            case Data.Category.Double:
                return typeof(Option<double>);
            case Data.Category.TimeInterval:
            case Data.Category.UserTime:
                return typeof(TimeSpan);
            case Data.Category.UserDate:
                return typeof(DateTime);
            case Data.Category.MeasurementStatus:
                return typeof(MeasurementStatus);
            case Data.Category.TemperatureSource:
                return typeof(TemperatureSource);
            case Data.Category.Int:
                return typeof(Option<int>);
            case Data.Category.String:
                return typeof(string);
            // Any category not listed above throws here rather than falling back to a default
            // type.
            default:
                throw new Exception($"Unexpected category ({source}).");
        }
    }
}
