using Cyvira.Core.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvira.Core.Data
{
    /// <summary>
    /// Represents a measure
    /// </summary>
    public class UnitOfMeasure : Structural
    {
        public const int Percent_Full_Scale = FeatureProperties.Units.MassFlow.ID.Percent;

        /// <summary>
        /// Create an unknown unit (e.g. to represent an undefined one)
        /// </summary>
        /// <param name="category"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static UnitOfMeasure Unknown(Category category, int id) => new UnitOfMeasure(category, id, $"Unit({id})",
            ((IEnumerable<Category>)new[] { Category.MassFlow, Category.Mass, Category.TrueMassFlow, Category.TrueMass, Category.OPMTrueMassFlow, Category.OPMStdVolumetricFlow, Category.OPMTotalMassFlow }).Contains(category)
                ? Data.MassUnitType.Special
                : default(Option<MassUnitType>));

        /// <summary>
        /// The unit categoryh (e.g. Pressure)
        /// </summary>
        public Category Category { get; }

        /// <summary>
        /// The unit ID
        /// </summary>
        public int ID { get; }

        /// <summary>
        /// The unit abbreviation/symbol (e.g. psia)
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The unit display name (if set), otherwise the abbreviation
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// The unit's mass unit type, if it is a mass flow or mass unit
        /// </summary>
        public Option<MassUnitType> MassUnitType { get; }

        /// <summary>
        /// Equality compares only category, ID and mass unit type, so two units that differ only in
        /// Name or DisplayName count as equal.
        /// </summary>
        public override object Structure => (Category, ID, MassUnitType);

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="category"></param>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="massUnitType"></param>
        /// <param name="displayName"></param>
        public UnitOfMeasure(Category category, int id, string name, Option<MassUnitType> massUnitType = default(Option<MassUnitType>), Option<string> displayName = default(Option<string>))
        {
            // This list matches the one in Unknown: the OPM categories also need a mass unit
            // type, and Unknown gives them one.
            var isMassFlow = ((IEnumerable<Category>)new[] { Category.Mass, Category.TrueMass, Category.MassFlow, Category.TrueMassFlow, Category.OPMTrueMassFlow, Category.OPMStdVolumetricFlow, Category.OPMTotalMassFlow }).Contains(category);
            // A mass-related unit must carry a mass unit type and any other unit must not; either
            // mismatch throws before any property is set.
            if (isMassFlow && !massUnitType.HasValue(out var _))
                throw new InvalidOperationException("Mass Flow Unit Type must be specified for Mass-related Units.");
            if (!isMassFlow && massUnitType.HasValue(out var _))
                throw new InvalidOperationException("Mass Flow Unit Type can only be specified for Mass-related Units.");

            Category = category;
            ID = id;
            Name = name;
            MassUnitType = massUnitType;
            // When no display name is given, DisplayName falls back to the abbreviation, so it is
            // never left unset.
            DisplayName = displayName.HasValue(out var value) ? value : name;
        }
    }
}
