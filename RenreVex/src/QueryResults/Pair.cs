/*
 * Mutable two-value holder; both values start at their type defaults until set, and MSHelper uses
 * it to return the refiner string and filters together.
 */
namespace RenreVex.QueryResults
{
    internal class Pair<T, U>
    {
        internal Pair()
        {
            this.First = default(T);
            this.Second = default(U);
        }

        internal T First
        {
            get;
            set;
        }

        internal U Second
        {
            get;
            set;
        }
    }
}
