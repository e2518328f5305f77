/*
 * Defines a mutable value type holding three public short fields, with no behavior.
 */
using System.IO.Ports;
using System.Net.Sockets;

namespace MXAPI
{
    public struct DNGINFO
    {
        public short LPT_Nr;
        public short LPT_Adr;
        public short DNG_Cnt;
    }
}
