/*
 * Controller gain sets as immutable subclasses of an abstract PID. Each one reports its PIDType
 * and exposes its own gains through Structure, in its own order.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    public abstract class PID : Structural
    {
        public abstract PIDType Type { get; }
    }

    public class PDF : PID
    {
        public override PIDType Type => PIDType.PDF;

        public int P { get; }
        public int D { get; }

        public override object Structure => (P, D);

        public PDF(int p, int d)
        {
            P = p;
            D = d;
        }
    }

    /// <summary>
    /// Structure lists P, D, I, the same order as the constructor.
    /// </summary>
    public class PDDI : PID
    {
        public override PIDType Type => PIDType.PDDI;

        public int P { get; }
        public int D { get; }
        public int I { get; }

        public override object Structure => (P, D, I);

        public PDDI(int p, int d, int i)
        {
            P = p;
            D = d;
            I = i;
        }
    }

    public class BasisPI : PID
    {
        public override PIDType Type => PIDType.BASIS;

        public int P { get; }
        public int I { get; }

        public override object Structure => (P, I);

        public BasisPI(int p, int i)
        {
            P = p;
            I = i;
        }
    }

    /// <summary>
    /// The only variant with float gains, ordered P, I, D.
    /// </summary>
    public class CodaPID : PID
    {
        public override PIDType Type => PIDType.CODA;

        public float P { get; }
        public float I { get; }
        public float D { get; }

        public override object Structure => (P, I, D);

        /// <summary>
        /// Integer gains are taken as hundredths: (150, 25, 0) becomes P 1.5, I 0.25, D 0.
        /// </summary>
        public CodaPID(int p, int i, int d) : this(p / 100f, i / 100f, d / 100f)
        {
        }

        public CodaPID(float p, float i, float d)
        {
            P = p;
            I = i;
            D = d;
        }
    }
}
