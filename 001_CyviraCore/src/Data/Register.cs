using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    /// <summary>
    /// A register value paired with its location; both decide equality.
    /// </summary>
    public class Register : Structural
    {
        public int Location { get; }

        public int Value { get; }
        
        public override object Structure => (Location, Value);

        public Register(int location, int value)
        {
            Location = location;
            Value = value;
        }
    }
}
