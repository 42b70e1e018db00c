/*
 * Picks the entity type to wrap a given data row.
 */
using System;
using System.Data;

namespace ODX.Core
{
    public interface IEntityFactory
    {
        Type DefineType(DataRow row);
    }
}
