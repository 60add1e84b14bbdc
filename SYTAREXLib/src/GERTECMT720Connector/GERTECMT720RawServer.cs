using System;
using System.Runtime.InteropServices;
using System.Text;
using SYTAREXLib;

namespace GERTECMT720Connector
{
    /// <summary>
    /// The MT720 terminal server DLL (pmtg.dll), loaded from dllpath. Every call but mt_version
    /// and mt_startserver names its terminal by ID; a negative return is an error.
    /// </summary>
    public class GERTECMT720RawServer
    {
        private delegate IntPtr mt_version_t();
        private delegate int mt_startserver_t();
        private delegate int mt_connected_t(int terminal);
        private delegate int mt_dispclrln_t(int terminal, int line);
        private delegate int mt_gotoxy_t(int terminal, int line, int column);
        private delegate int mt_dispstr_t(int terminal, string text);
        private delegate int mt_getkey_t(int terminal, StringBuilder buffer);

        private mt_version_t _mt_version;
        private mt_startserver_t _mt_startserver;
        private mt_connected_t _mt_connected;
        private mt_dispclrln_t _mt_dispclrln;
        private mt_gotoxy_t _mt_gotoxy;
        private mt_dispstr_t _mt_dispstr;
        private mt_getkey_t _mt_getkey;

        public GERTECMT720RawServer(string dllpath)
        {
            IntPtr module = Kernel32.Load(dllpath);
            _mt_version = Kernel32.GetFunction<mt_version_t>(module, "mt_version");
            _mt_startserver = Kernel32.GetFunction<mt_startserver_t>(module, "mt_startserver");
            _mt_connected = Kernel32.GetFunction<mt_connected_t>(module, "mt_connected");
            _mt_dispclrln = Kernel32.GetFunction<mt_dispclrln_t>(module, "mt_dispclrln");
            _mt_gotoxy = Kernel32.GetFunction<mt_gotoxy_t>(module, "mt_gotoxy");
            _mt_dispstr = Kernel32.GetFunction<mt_dispstr_t>(module, "mt_dispstr");
            _mt_getkey = Kernel32.GetFunction<mt_getkey_t>(module, "mt_getkey");
        }

        public string mt_version()
        {
            return Marshal.PtrToStringAnsi(_mt_version());
        }

        public int mt_startserver()
        {
            return _mt_startserver();
        }

        /// <summary>
        /// 1 while a terminal is connected under this ID, else 0.
        /// </summary>
        public int mt_connected(int terminal)
        {
            return _mt_connected(terminal);
        }

        public int mt_dispclrln(int terminal, int line)
        {
            return _mt_dispclrln(terminal, line);
        }

        public int mt_gotoxy(int terminal, int line, int column)
        {
            return _mt_gotoxy(terminal, line, column);
        }

        public int mt_dispstr(int terminal, string text)
        {
            return _mt_dispstr(terminal, text);
        }

        /// <summary>
        /// Puts the next key into buffer and returns 1; 0 when no key is waiting.
        /// </summary>
        public int mt_getkey(int terminal, StringBuilder buffer)
        {
            return _mt_getkey(terminal, buffer);
        }
    }
}
