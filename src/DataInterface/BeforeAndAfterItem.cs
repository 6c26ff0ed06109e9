/*
 * Holds two unsigned 64-bit values tagged with a BeforeAndAfterItemType; the constructor stores
 * them unchanged and checks nothing.
 */
using System;

namespace IxtaNex.DataInterface
{
    public class BeforeAndAfterItem
    {
        public BeforeAndAfterItemType Type;
        public UInt64 Before;
        public UInt64 After;

        public BeforeAndAfterItem(BeforeAndAfterItemType type, UInt64 before, UInt64 after)
        {
            Type = type;
            Before = before;
            After = after;
        }
    }
}
