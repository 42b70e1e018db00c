/*
 * Typed entity collection that adds bulk insertion of several items.
 */
using System.Collections.Generic;

namespace ODX.Core
{
    public interface IEntityList<T> : IEntityListBase, ICollection<T> where T : Entity
    {
        void Add(params T[] es);
    }
}
