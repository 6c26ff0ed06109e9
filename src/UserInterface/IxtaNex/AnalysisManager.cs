using System.Collections.Concurrent;

using Zalvodor.Core;

namespace IxtaNex
{
    public enum AlertLevel
    {
        INFORMATION = 0,
        WARNING,
        CRITICAL,
    };

}
