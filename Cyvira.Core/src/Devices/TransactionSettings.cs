/*
 * Plain option bags for a transaction. TransactionProperties carries a mutable Live flag that
 * starts false, and TransactSettings carries optional overrides that stay None unless passed to
 * its constructor.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using System;
using static Cyvira.Core.Util.EnumerableUtil;
using static Cyvira.Core.Util.StringUtil;
using static Cyvira.Core.Util.TaskUtil;

namespace Cyvira.Core.Devices
{
    public class TransactionProperties
    {
        public bool Live { get; set; } = false;
    }

    public class TransactSettings : Structural
    {
        /// <summary>
        /// Each property is read-only after construction, and None means no value was given.
        /// </summary>
        public Option<TimeSpan> OverrideTimeout { get; } = default;
        public Option<bool>     IsWireless      { get; } = default;
        public Option<bool>     RetainNewLine   { get; } = default;
        public Option<int>      ExpectedTableLines { get; } = default;
        public Option<int>      OverrideBaudRate { get; } = default;

        public override object Structure => (OverrideTimeout, ExpectedTableLines, IsWireless, RetainNewLine);

        /// <summary>
        /// Every parameter defaults to None, so callers pass by name only the settings they need,
        /// for example new TransactSettings(expectedTableLines: 3).
        /// </summary>
        public TransactSettings (
            Option<TimeSpan>  overrideTimeout    = default,
            Option<int>       expectedTableLines = default,
            Option<bool>      isWireless         = default,
            Option<bool>      retainNewLine      = default,
            Option<int>       overrideBaudRate   = default )
        {
            OverrideTimeout    = overrideTimeout;
            ExpectedTableLines = expectedTableLines;
            IsWireless         = isWireless;
            RetainNewLine      = retainNewLine;
            OverrideBaudRate   = overrideBaudRate;
        }
    }
}
