/*
 * Holds a device's serial, model and version, and a fuller variant that also carries manufacture
 * and calibration dates.
 */
using Cyvira.Core.Util;
using System;

namespace Cyvira.Core.Data
{
	public class ManufactureInfo : Structural
	{
		public int Serial { get; }
		public string Model { get; }
		public DeviceVersion Version { get; }

		public override object Structure => (Serial, Model, Version);

		public ManufactureInfo(int serial, string model, DeviceVersion version)
		{
			Serial = serial;
			Model = model;
			Version = version;
		}
	}

	public class ManufactureInfoShort : Structural
	{
		public int Serial { get; }
		public string Model { get; }
		public DateTime Manufactured { get; }
		public DateTime Calibrated { get; }
		public DeviceVersion Version { get; }

		/// <summary>
		/// The dates are left out, so two records differing only in Manufactured or Calibrated give
		/// equal structure tuples.
		/// </summary>
		public override object Structure => (Serial, Model, Version);

		public ManufactureInfoShort(int serial, string model, DeviceVersion version,
			DateTime mfgDate, DateTime calDate)
		{
			Serial = serial;
			Model = model;
			Version = version;
			Manufactured = mfgDate;
			Calibrated = calDate;
		}
	}
}
