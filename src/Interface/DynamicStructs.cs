/*
 * Declares a three-integer value struct and a void delegate type taking no arguments.
 */
namespace RensaTo.Interface
{
    public struct CoordSet
    {
        public int V;
        public int N;
        public int T;
    }

    public delegate void GenericHandler();
}
