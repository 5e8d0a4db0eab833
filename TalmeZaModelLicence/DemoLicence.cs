/*
 * The fallback licence that the manager installs when no time licence is active. It reports itself
 * as permanent and is stamped with the time it was created.
 */
using System;

namespace TalmeZa.Model.Licence
{
    class DemoLicence:Licence
    {
        public DemoLicence()
        {

            m_createdAt = DateTime.Now;
            b=true;
            m_type = LicenceType.demo;
            Description = "Demo";
        }
        public override bool IsPermanent
        {
            get 
            {
                return true;
            }
        }
        public override string ToString()
        {
            return "Demo";
        }
    }
}
