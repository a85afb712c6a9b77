// Stand-in for the maker's date/time library, which can't be had; written from its caller.
using System;

namespace QUALARELLibDateTime
{
    public class CLibDateTime
    {
        /// <summary>
        /// The seconds since 2000-01-01 00:00:00.
        /// </summary>
        public UInt64 CompressDateTime(DateTime dateTime)
        {
            return (UInt64)(dateTime - new DateTime(2000, 1, 1)).TotalSeconds;
        }
    }
}
