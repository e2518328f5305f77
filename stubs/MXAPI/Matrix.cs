// Stand-in for MXAPI.Matrix, the native API of the TDi Matrix licence dongle (MATRIX32.DLL): no dongle is attached to this machine,
// so the API initialises, counts no dongle on the port and answers an error to a serial read.
namespace MXAPI
{
    public static class Matrix
    {
        private static bool s_initialised;

        public static short Init_MatrixAPI()
        {
            s_initialised = true;
            return 0;
        }

        /// <summary>Number of dongles on the port: none here; -1 before Init_MatrixAPI.</summary>
        public static short Dongle_Count(short port)
        {
            return (short)(s_initialised ? 0 : -1);
        }

        /// <summary>Serial number of dongle dngNr on the port, or a negative error: there is no dongle to read.</summary>
        public static int Dongle_ReadSerNr(int userCode, short dngNr, short port)
        {
            return -1;
        }

        public static short Release_MatrixAPI()
        {
            s_initialised = false;
            return 0;
        }
    }
}
