/*
 * Navigation entry that pairs a title, a Guid and a NavItemType with an untyped Value; every field
 * is public and writable after construction.
 */
using System;

namespace Cyvira.Core.Data
{
    public class NavItem
    {
        public string Title;
        public Guid ID;
        public NavItemType Type;
        public object Value;

        public NavItem(string title, Guid id, NavItemType type, object value)
        {
            Title = title;
            ID = id;
            Type = type;
            Value = value;
        }
    }
}
