/*
 * Carries the sign-in fields given to loginAsync; each starts null until set.
 */
using System;

namespace com.gallavik.csbox.box
{
    class BoxAuthParam
    {
        public String companyID { get; set; }
        public String loginName { get; set; }
        public String email { get; set; }
        public String password { get; set; }
    }
}
