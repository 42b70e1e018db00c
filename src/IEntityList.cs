/*
 * Non-generic entity collection with single, bulk and membership operations.
 */
using System.Collections.Generic;
using System.Collections;

namespace ODX.Core
{
    public interface IEntityList : IEntityListBase, ICollection
    {
        void Add(Entity e);
        void Add(params Entity[] es);
        bool Remove(Entity e);
        bool Contains(Entity e);
    }
}
