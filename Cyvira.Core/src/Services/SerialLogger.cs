/*
 * Writes serial traffic to a CSV file. The first Append on an instance deletes any existing file
 * and writes a header, and every later call adds one fully quoted row. All writes are serialised
 * by a lock.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using System;
using System.IO;
using System.Linq;

using static System.Environment;
using static System.String;
using static System.TimeSpan;

namespace Cyvira.Core.Services
{
	public class SerialLogger
	{
		public enum Type
		{
			Read,
			Write,
			Error
		}

		private readonly string Path;
		private bool Cleared = false;
		private readonly object Lock = new object();
		
		public SerialLogger(string path) => Path = path;
		
		public void Append(string data, Type type, Connection connection, TimeSpan logTime, Option<(TimeSpan,TimeSpan)> response = default)
		{
			lock (Lock)
			{

				// Cleared is set once per instance, so the file is replaced only on the first
				// write.
				if (!Cleared)
				{
					if (File.Exists(Path)) File.Delete(Path);
					Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
					File.WriteAllText(Path, Join(",", "Data","Type","Connection","Time", "Initial_Response_ms", "Total_Response_ms") + NewLine);
					Cleared = true;
				}
				
				File.AppendAllText(Path, Join(",", new[]
				{
					data, type.ToString(), connection.Name, logTime.ToString("dd\\:hh\\:mm\\:ss\\.fff"), 
					response.Match(() => "", x => x.Item1.TotalMilliseconds.ToString("00.000")),
					response.Match(() => "", x => x.Item2.TotalMilliseconds.ToString("00.000"))
				}.Select(x => '"' + x.Replace('"', '\'') + '"')) + NewLine);
			}
		}
	}
}
