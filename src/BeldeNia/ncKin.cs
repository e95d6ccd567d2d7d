using System.Collections.Generic;

namespace BeldeNia
{
    //machine kinematics: the parts of the machine
    public class ncKin
    {
        public class Element
        {
            public ncPart Part = new ncPart();
        }

        public List<Element> Elements = new List<Element>();
    }
}
