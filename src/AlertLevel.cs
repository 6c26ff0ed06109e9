/*
 * Three alert severities, numbered upward from INFORMATION at 0.
 */
using System.Collections.Concurrent;

using Diskeeper.Core;

namespace IxtaNex
{
    public enum AlertLevel
    {
        INFORMATION = 0,
        WARNING,
        CRITICAL,
    };

}
