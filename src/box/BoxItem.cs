/*
 * One entry returned by listAsync, with its name, length and date.
 */
using System;

namespace com.gallavik.csbox.box
{
    class BoxItem
    {
        public String Name { get; set; }
        public long Length { get; set; }
        public DateTime Date { get; set; }
    }
}
