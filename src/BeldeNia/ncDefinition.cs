using System.Linq;
using System.Text.RegularExpressions;

namespace BeldeNia
{
    public class ncDefinition
    {
        public class Shift
        {
            //added to every programmed position
            public ncCoord XYZ = new ncCoord();
        }

        public ncMachine.WizardMachType MachType = ncMachine.WizardMachType.XYZ;
        public ncMachine.WizardIsoType IsoType = ncMachine.WizardIsoType.GCODE_LIGHT;
        //letters read for X, Y, Z, ROT1, ROT2
        public string[] ReMap;
        public ncCoord HomePosXYZ = new ncCoord();
        public ncCoord HomePosABC = new ncCoord();
        public Shift ReferenceShift = new Shift();
        //material depth, for the renderer
        public double DepthCut;
        //units/min, for timing rapids
        public double RapidFeed = 10000;

        //letters of X, Y, Z, ROT1, ROT2 (null: no such axis): rotaries from the MachType name, ReMap over them
        internal string[] AxisLetters()
        {
            string type = MachType.ToString();
            string rot = Regex.Match(type, "XYZ([ABC]*)").Groups[1].Value;
            if (type.EndsWith("_4A"))
                rot = "A";
            else if (type.EndsWith("_5A"))
                rot = "AB";
            string[] letters = { "X", "Y", "Z", rot.Length > 0 ? rot.Substring(0, 1) : null, rot.Length > 1 ? rot.Substring(1, 1) : null };
            if (ReMap == null)
                return letters;
            return letters.Select((l, i) => i < ReMap.Length && !string.IsNullOrEmpty(ReMap[i]) ? ReMap[i].ToUpperInvariant() : l).ToArray();
        }
    }
}
