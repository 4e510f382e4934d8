/*
 * Keeps the set of logs and exposes streams built from it: each log's latest status, its entries
 * status and its migrations. Each stream is rebuilt whenever the list of logs changes.
 */
using Cyvira.Core.Logs;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Cyvira.Core.Services
{
	public class LogManager : UniqueChangingItemManager<Log>
	{
		
		//Status
		public IObservable<ImmutableList<LogStatus>> Status => LogsChanges.Select(logs => logs.Select(unique => unique.Value.Status).ToImmutableList().AnyLatest()).Switch();

		public IObservable<ImmutableList<LogEntriesStatus>> EntriesStatus => LogsChanges.Select(logs => logs.Select(unique => unique.Value.EntriesStatus).ToImmutableList().AnyLatest()).Switch();
		
		/// <summary>
		/// Migrations from every current log are merged into one stream.
		/// </summary>
		public IObservable<Core.Logs.LogMigration> Migrations => LogsChanges.Select(logs => logs.Select(log => log.Value.Migration).Merge()).Switch();
		
		public ImmutableList<Unique<Log>> Logs => Items;
		public IObservable<ImmutableList<Unique<Log>>> LogsChanges => ItemsChanges;
		protected override string Name => "Log";
		
		/// <summary>
		/// A removed log is stopped after it has left the list.
		/// </summary>
		protected override async Task AfterRemove(Unique<Log> item) => await item.Value.Stop();
	}
}
