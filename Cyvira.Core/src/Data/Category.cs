/*
 * Lists measurement and value categories. Members have no explicit values, so each is numbered by
 * position from zero, and inserting or reordering members shifts the numbers of every member after
 * it.
 */
namespace Cyvira.Core.Data
{
    public enum Category
    {
        Pressure,
        Temperature,
        VolumetricFlow,
        MassFlow,
        TrueMassFlow,
        OPMVolumetricFlow,
        OPMTrueMassFlow,
        OPMTotalVolumetricFlow,
        OPMTotalMassFlow,
        OPMDensity,
        OPMStdVolumetricFlow,
        Volume,
        Mass,
        TrueMass,
        ValveDrive,
        Fraction,
        TimeInterval,
        UserTime,
        UserDate,
        MeasurementStatus,
        TemperatureSource,
        Int,
        Double,
        String,
    }
}
