namespace COMPANYTECDT433Connector
{
    /// <summary>
    /// The concentrator at ip, as the flows use it. Terminals share it, so a reading holds it from
    /// open to close.
    /// </summary>
    public class COMPANYTECDT433 : COMPANYTECDT433Raw
    {
        public string ip { get; protected set; }

        public COMPANYTECDT433(string pathToDll, string ip) : base(pathToDll)
        {
            this.ip = ip;
        }

        public int ReadTotalsVolume(string nozzle)
        {
            lock (this)
            {
                int status = C_OpenSocket(this.ip);
                if (status < 0)
                {
                    return status;
                }
                int volume = C_ReadTotalsVolume(nozzle);
                C_CloseSocket();
                return volume;
            }
        }
    }
}
