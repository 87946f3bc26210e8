/*
 * Reports an I/O failure over an address range, putting the address, length and code into its
 * message.
 */
namespace Common
{
    public class SpaceIOException : SpaceException
    {
        public SpaceIOException(ulong Address, uint BulkSize, int Code)
            : base("Space IO error at [" + Address + "; " + BulkSize + "]. Code=" + Code)
        {
        }
    }
}
