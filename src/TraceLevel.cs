/*
 * Trace severities numbered from Off (0) to Verbose (4).
 */
namespace BelvoVik.Tac.TacMobile
{
    internal enum TraceLevel: byte
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Verbose = 4
    }
}
