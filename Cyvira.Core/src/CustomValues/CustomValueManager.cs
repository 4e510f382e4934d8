/*
 * Exposes the custom values held by the base manager as a current list and as a change stream, and
 * adds typed views that narrow either one to a single subtype. Each typed property filters the
 * current list again on every read, and each typed stream passes every emitted list through the
 * same filter, so the views follow the base list without storing state of their own.
 */
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;

namespace Cyvira.Core.CustomValues
{
    public class CustomValueManager : UniqueChangingItemManager<CustomValue>
    {
        public ImmutableList<Unique<CustomValue>> CustomValues => Items;

        public IObservable<ImmutableList<Unique<CustomValue>>> CustomValuesChanges => ItemsChanges;

        #region Only Types
        /// <summary>
        /// Each read builds a new filtered list from the current items, so a caller holding an
        /// earlier result keeps that snapshot and does not see later changes.
        /// </summary>
        public ImmutableList<Unique<CustomNumericValue>> CustomNumericValues => Only<CustomNumericValue>(this.CustomValues);

        /// <summary>
        /// Emits a filtered list for every base emission, even when the filtered contents are the
        /// same as before or empty.
        /// </summary>
        public IObservable<ImmutableList<Unique<CustomNumericValue>>> CustomNumericValuesChanges =>
            CustomValuesChanges.Select(Only<CustomNumericValue>);

        public ImmutableList<Unique<CustomCondition>> CustomConditions => Only<CustomCondition>(this.CustomValues);

        public IObservable<ImmutableList<Unique<CustomCondition>>> CustomConditionsChanges =>
            CustomValuesChanges.Select(Only<CustomCondition>);

        public ImmutableList<Unique<CustomNumericVariable>> CustomNumericVariables => Only<CustomNumericVariable>(this.CustomValues);

        public IObservable<ImmutableList<Unique<CustomNumericVariable>>> CustomNumericVariablesChanges =>
            CustomValuesChanges.Select(Only<CustomNumericVariable>);

        public ImmutableList<Unique<CustomConditionVariable>> CustomConditionVariables => Only<CustomConditionVariable>(this.CustomValues);

        public IObservable<ImmutableList<Unique<CustomConditionVariable>>> CustomConditionVariablesChanges =>
            CustomValuesChanges.Select(Only<CustomConditionVariable>);

        public ImmutableList<Unique<CustomDeviceVariable>> CustomDeviceVariables => Only<CustomDeviceVariable>(this.CustomValues);

        public IObservable<ImmutableList<Unique<CustomDeviceVariable>>> CustomDeviceVariablesChanges =>
           CustomValuesChanges.Select(Only<CustomDeviceVariable>);

        public ImmutableList<Unique<CustomCODADeviceVariable>> CustomCODADeviceVariables => Only<CustomCODADeviceVariable>(this.CustomValues);

        public IObservable<ImmutableList<Unique<CustomCODADeviceVariable>>> CustomCODADeviceVariablesChanges =>
           CustomValuesChanges.Select(Only<CustomCODADeviceVariable>);

        public ImmutableList<Unique<CustomBASISDeviceVariable>> CustomBASISDeviceVariables => Only<CustomBASISDeviceVariable>(this.CustomValues);

        public IObservable<ImmutableList<Unique<CustomBASISDeviceVariable>>> CustomBASISDeviceVariablesChanges =>
           CustomValuesChanges.Select(Only<CustomBASISDeviceVariable>);
        #endregion

        protected override string Name => "User Expression/Variable";

        /// <summary>
        /// Keeps items whose value is a T or derives from it, in source order, and rewraps each one
        /// through UniqueUtil.Map with a cast to T. For example, a list holding a condition and a
        /// numeric value yields one item for Only&lt;CustomCondition&gt;.
        /// </summary>
        private static ImmutableList<Unique<T>> Only<T>(ImmutableList<Unique<CustomValue>> customValues) where T : CustomValue =>
            customValues
                .Where(x => x.Value is T)
                .Select(x => UniqueUtil.Map(x, value => (T)value))
                .ToImmutableList();
    }
}
