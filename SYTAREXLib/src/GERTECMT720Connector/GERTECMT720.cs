namespace GERTECMT720Connector
{
    /// <summary>
    /// A connected MT720 terminal: the server it is reached through and its ID there.
    /// </summary>
    public class GERTECMT720
    {
        public GERTECMT720RawServer server { get; protected set; }
        public int ID { get; protected set; }

        public GERTECMT720(GERTECMT720RawServer server, int ID)
        {
            this.server = server;
            this.ID = ID;
        }
    }
}
