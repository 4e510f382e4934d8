/*
 * Records what each kind of view in the application shows, as immutable objects keyed by a Guid
 * tag. The abstract base holds the tag. Each subclass adds optional references to the device and
 * its type, connection, chart and rate, or script it displays, and the logs view adds nothing.
 */
using System;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace FlowVision.Model {
    public abstract class ViewData {
        /// <summary>
        /// The tag is set once in the constructor and has no setter, so it cannot change after
        /// creation.
        /// </summary>
        public Guid Tag { get; }

        public ViewData(Guid tag) {
            Tag = tag;
        }
    }

    public class DeviceViewData: ViewData {
        public Option<Guid> Device { get; }
        public Option<DeviceType> Type { get; }

        public DeviceViewData(Guid tag, Option<Guid> device, Option<DeviceType> type): base(tag) {
            Device = device;
            Type = type;
        }
    }
    
    public class TerminalViewData: ViewData {
        public Option<Connection> Connection { get; }

        public TerminalViewData(Guid tag, Option<Connection> connection): base(tag) {
            Connection = connection;
        }
    }
    
    public class LogsViewData: ViewData {
        public LogsViewData(Guid tag): base(tag) {}
    }
    
    public class ChartViewData: ViewData {
        public Option<Guid> Chart { get; }
        public Option<TimeSpan> ChartRate { get; }

        /// <summary>
        /// chartRate may be omitted, which leaves ChartRate at default(Option&lt;TimeSpan&gt;);
        /// every other argument is required.
        /// </summary>
        public ChartViewData(Guid tag, Option<Guid> chart, Option<TimeSpan> chartRate = default): base(tag) {
            Chart = chart;
            ChartRate = chartRate;
        }
    }
    
    public class ScriptViewData: ViewData {
        public Option<Guid> Script { get; }

        public ScriptViewData(Guid tag, Option<Guid> script) : base(tag) {
            Script = script;
        }
    }
}
