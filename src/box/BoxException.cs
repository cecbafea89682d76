/*
 * Carries only a message, such as a Resources string, and no inner exception.
 */
using System;

namespace com.gallavik.csbox.box
{
    class BoxException : Exception
    {
        public BoxException(String message) : base(message)
        {
        }
    }
}
