/*
 * Lists the PID types PDF, PDDI, CODA and BASIS, numbered zero through three.
 */
namespace Cyvira.Core.Data
{

    public enum PIDType
    {
        PDF = 0,
        PDDI = 1,
        CODA = 2,
        BASIS = 3,
    }

}
