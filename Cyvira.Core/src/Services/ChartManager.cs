/*
 * Manages a collection of uniquely wrapped charts by exposing the generic manager's item list and
 * its change stream under chart-specific names.
 */
using System;
using System.Collections.Immutable;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Cyvira.Core.Util;
using Cyvira.Core.Charts;

namespace Cyvira.Core.Services
{
    // ChartManager - Basic implementation of the generic ItemManager
    public class ChartManager : UniqueChangingItemManager<Chart>
    {
        public ImmutableList<Unique<Chart>> Charts => Items;
        public IObservable<ImmutableList<Unique<Chart>>> ChartsChanges => ItemsChanges;

        /// <summary>
        /// Supplies the item name the base manager uses.
        /// </summary>
        protected override string Name => "Chart";
    }
}
