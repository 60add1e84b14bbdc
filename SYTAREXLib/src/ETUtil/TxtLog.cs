using System;
using System.IO;

namespace ETUtil
{
    /// <summary>
    /// Text log beside the program: &lt;exe dir&gt;\&lt;exe name&gt;.log, one time-stamped line a call.
    /// </summary>
    public static class TxtLog
    {
        private static readonly object padlock = new object();

        public static void Debug(string message)
        {
            string MAppPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            lock (padlock)
            {
                File.AppendAllText(Path.ChangeExtension(MAppPath, ".log"), string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }
    }
}
