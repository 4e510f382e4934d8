/*
 * Holds a line name with its initial and total response times; all three fields make up the
 * structure tuple.
 */
namespace Cyvira.Core.Data
{
	using System;
	using System.Collections.Immutable;
	using Cyvira.Core.Util;
	using static System.TimeSpan;

	public class LineInfo : Structural
	{
		public string Line { get; }
		public TimeSpan InitialResponse { get; }
		public TimeSpan TotalResponse { get; }

		public override object Structure => (Line, InitialResponse, TotalResponse);

		public LineInfo(string line, TimeSpan initialResponse, TimeSpan totalResponse)
		{
			Line = line;
			InitialResponse = initialResponse;
			TotalResponse = totalResponse;
		}
	}
}
