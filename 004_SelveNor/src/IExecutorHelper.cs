/*
 * Runs a function and returns its result, with error notification around it.
 */
using System;

namespace SelveNor
{
    interface IExecutorHelper
    {
        T ExecuteAndNotifyError<T>(Func<T> innerFunction);
    }
}
