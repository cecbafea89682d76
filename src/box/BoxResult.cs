/*
 * What downloadAsync or uploadAsync returns: the file's name and the outcome.
 */
using System;

namespace com.gallavik.csbox.box
{
    class BoxResult
    {
        public String Name { get; set; }
        public BoxResultType Type { get; set; }
    }
}
