/*
 * Flags where an item is shown; Either is Inspector and Explorer combined.
 */
using System;

namespace SelveNor
{
    [Flags]
    enum OutlookItemContext
    {
        Inspector = 1,
        Explorer = 2,
        Either = 3
    }
}
