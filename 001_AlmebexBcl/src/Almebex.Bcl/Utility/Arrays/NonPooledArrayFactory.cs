/*
 * Array factory that allocates a new garbage-collected buffer of exactly the requested length on
 * every call.
 */
namespace Almebex.Bcl.Utility.Arrays
{
    public class NonPooledArrayFactory : IArrayFactory
    {
        public NonPooledArrayFactory()
        {
        }

        public IArray CreateNew(int Length)
        {
            return new NonPooledArray(Length);
        }
    }
}
