/*
 * Holds the current scripts, with change notification from its base class.
 */
using Cyvira.Core.Scripts;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;

namespace Cyvira.Core.Services
{
	public class ScriptManager : UniqueChangingItemManager<Script>
	{
		public ImmutableList<Unique<Script>> Scripts => Items;
		public IObservable<ImmutableList<Unique<Script>>> ScriptsChanges => ItemsChanges;
		protected override string Name => "Script";
	}
}
