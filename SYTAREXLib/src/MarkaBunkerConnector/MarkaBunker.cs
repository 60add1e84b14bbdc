namespace MarkaBunkerConnector
{
    /// <summary>
    /// The bunker connection that MIBCTerminalServer hands on to each terminal's flow. Nothing in
    /// this program calls it yet.
    /// </summary>
    public class MarkaBunker
    {
    }
}
