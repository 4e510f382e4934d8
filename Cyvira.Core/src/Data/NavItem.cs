using System;

namespace Cyvira.Core.Data
{
    /// <summary>
    /// Mutable fields; Value holds anything and is not typed by Type.
    /// </summary>
    public class NavItem
    {
        public string Title;
        public Guid ID;
        public NavItemType Type;
        public object Value;

        public NavItem(string title, Guid id, NavItemType type, object value)
        {
            var nTitle = title;
            var nID = id;
            var nType = type;
            var nValue = value;

            Title = nTitle;
            ID = nID;
            Type = nType;
            Value = nValue;
        }
    }
}
