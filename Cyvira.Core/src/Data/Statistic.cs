/*
 * Identifies a measured quantity by category and ID, with long and short display names.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    public class Statistic : Structural
    {
        /// <summary>
        /// Builds a String-category statistic named from the ID, e.g. Unknown(99) is named
        /// "Stat(99)".
        /// </summary>
        public static Statistic Unknown(int id) => 
            new Statistic(Data.Category.String, id, $"Stat({id})");

        public Category Category { get; }
        public int ID { get; }
        public string Name { get; }
        public string ShortName { get; }
        /// <summary>
        /// Only Category and ID form Structure; the names do not.
        /// </summary>
        public override object Structure => (Category, ID);

        public Statistic(Category category, int id, string name, string shortName)
        {
            Category = category;
            ID = id;
            Name = name;
            ShortName = shortName;
        }

        /// <summary>
        /// ShortName falls back to the full name.
        /// </summary>
        public Statistic(Category category, int id, string name) : this(category, id, name, name)
        {
        }
    }
}
