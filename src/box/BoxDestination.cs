/*
 * The servers an authenticator is created for; each starts null until set.
 */
using System;

namespace com.gallavik.csbox.box
{
    class BoxDestination
    {
        public String rootServer { get; set; }
        public String cabinetServer { get; set; }
        public String onPremisesServer { get; set; }
    }
}
