using System;
using SYTAREXLib;

namespace COMPANYTECDT433Connector
{
    /// <summary>
    /// The pump concentrator's DLL (companytec.dll), loaded from dllpath. A negative return is an
    /// error.
    /// </summary>
    public class COMPANYTECDT433Raw
    {
        private delegate int C_OpenSocket_t(string ip);
        private delegate int C_ReadTotalsVolume_t(string nozzle);
        private delegate int C_CloseSocket_t();

        private C_OpenSocket_t _C_OpenSocket;
        private C_ReadTotalsVolume_t _C_ReadTotalsVolume;
        private C_CloseSocket_t _C_CloseSocket;

        public COMPANYTECDT433Raw(string dllpath)
        {
            IntPtr module = Kernel32.Load(dllpath);
            _C_OpenSocket = Kernel32.GetFunction<C_OpenSocket_t>(module, "C_OpenSocket");
            _C_ReadTotalsVolume = Kernel32.GetFunction<C_ReadTotalsVolume_t>(module, "C_ReadTotalsVolume");
            _C_CloseSocket = Kernel32.GetFunction<C_CloseSocket_t>(module, "C_CloseSocket");
        }

        public int C_OpenSocket(string ip)
        {
            return _C_OpenSocket(ip);
        }

        /// <summary>
        /// The volume totals of a nozzle ("04"), read from the concentrator opened last.
        /// </summary>
        public int C_ReadTotalsVolume(string nozzle)
        {
            return _C_ReadTotalsVolume(nozzle);
        }

        public int C_CloseSocket()
        {
            return _C_CloseSocket();
        }
    }
}
