/*
 * Contract for a source that reports its total item count and returns items range by range.
 */
using System.Collections.Generic;

namespace DataVirtualization
{
    public interface IItemsProvider<T>
    {
        int FetchCount();
        IList<T> FetchRange(int startIndex, int count);
    }
}
