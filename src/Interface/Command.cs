/*
 * Bundles a serial command with a query flag, argument bytes and a timeout.
 */
namespace RensaTo.Interface
{
    public class Command
    {
        public ATS.SerialCommand SerialCommand { get; set; }
        public bool Query { get; set; }
        public byte[] Args { get; set; }
        public int Timeout { get; set; }
    }
}
