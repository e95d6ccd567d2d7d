/*
 * Bundles a machine definition, its kinematic parts and a code lexer. XmlSerializer uses the
 * parameterless constructor. The lexer is not serialized, so both constructors build a fresh one.
 * The wizard constructor copies the chosen code type, machine type and axis remap into the
 * definition, and can add sample parts that SampleParts picks from the machine type name.
 */
using System.Linq;
using System.Xml.Serialization;

namespace BeldeNia
{
    //machine descriptor: definition, kinematics and code colouring
    public class ncMachine
    {
        //same names and order as GarnoRen.ncView.IsoType
        public enum WizardIsoType
        {
            GCODE_LIGHT,
            GCODE_EXTENDED,
            GCODE_BMACROS,
            CL_DATA_FILE,
            TCP
        }

        //same names and order as GarnoRen.ncView.MachineType
        public enum WizardMachType
        {
            XYZ,
            LATHE_XZ_RADIUS,
            LATHE_XZ_DIAMETER,
            XYZA_TABLE,
            XYZB_TABLE,
            XYZC_TABLE,
            XYZA_HEAD,
            XYZB_HEAD,
            XYZC_HEAD,
            XYZAB_TABLE_TABLE,
            XYZBA_TABLE_TABLE,
            XYZAC_TABLE_TABLE,
            XYZBC_TABLE_TABLE,
            XYZAB_TABLE_HEAD,
            XYZBA_TABLE_HEAD,
            XYZAC_TABLE_HEAD,
            XYZBC_TABLE_HEAD,
            XYZAB_HEAD_HEAD,
            XYZBA_HEAD_HEAD,
            XYZAC_HEAD_HEAD,
            XYZBC_HEAD_HEAD,
            PLASMA_XYZ,
            PLASMA_XYZAB,
            PLASMA_XYZBA,
            PLASMA_XYZAC,
            PLASMA_XYZBC,
            LASER_XYZ,
            LASER_XYZAB,
            LASER_XYZBA,
            LASER_XYZAC,
            LASER_XYZBC,
            LASER_TUBE_4A,
            LASER_TUBE_5A,
            PLASMA_TUBE_4A,
            PLASMA_TUBE_5A,
            WATERJET_XYZAC,
            WATERJET_XYZBC
        }

        public class WizardParams
        {
            public WizardIsoType IsoType = WizardIsoType.GCODE_LIGHT;
            public WizardMachType MachType = WizardMachType.XYZ;
            public string[] ReMap;
            public bool IncludeKinSample;
        }

        public ncDefinition Definition = new ncDefinition();
        public ncKin Kin = new ncKin();
        [XmlIgnore]
        public ncLexer Lexer;

        //for XML
        public ncMachine()
        {
            Lexer = new ncLexer();
        }

        //wizard construction
        public ncMachine(WizardParams wizard)
        {
            Lexer = new ncLexer();
            Definition.MachType = wizard.MachType;
            Definition.IsoType = wizard.IsoType;
            Definition.ReMap = wizard.ReMap;
            // Each named part is added grey and solid, in the order SampleParts returns them.
            if (wizard.IncludeKinSample)
            {
                foreach (string stl in SampleParts(Definition))
                    Kin.Elements.Add(new ncKin.Element { Part = new ncPart(stl, System.Drawing.Color.Gray, ncPart.RenderStyle.SOLID) });
            }
        }

        //sample machine parts (built-in resources of MESH) of the machine's family
        private static string[] SampleParts(ncDefinition definition)
        {
            string type = definition.MachType.ToString();
            // A fourth axis letter marks a rotary machine. AxisLetters reads it from the type
            // name, so tube types count, and ReMap can also supply it.
            bool rotary = definition.AxisLetters()[3] != null;
            // The checks run in order: PLASMA, LASER, LATHE, WATERJET. Lathes get no parts.
            if (type.StartsWith("PLASMA"))
                return rotary ? new[] { "PlasmaTowerZ2.stl", "PlasmaRotArm.stl", "PlasmaHeadHolder.stl", "PlasmaHead.stl" } : new[] { "PlasmaTowerZ.stl", "PlasmaHeadHolder.stl", "PlasmaHead.stl" };
            if (type.StartsWith("LASER"))
                return rotary ? new[] { "LaserHeadHolder2.stl", "LaserHead2.stl" } : new[] { "LaserHeadHolder.stl", "LaserHead.stl" };
            if (type.StartsWith("LATHE"))
                return new string[0];
            if (type.StartsWith("WATERJET"))
                return new[] { "WaterJetHeadHolder.stl", "WaterJetHead.stl" };
            // Other types choose bed and head by name: XYZAC_TABLE_HEAD gives RoundBedRotArm,
            // RoundBed, HeadRotArm and Head, while plain XYZ gives SquareBed and Head.
            string[] table = type.Contains("TABLE") ? new[] { "RoundBedRotArm.stl", "RoundBed.stl" } : new[] { "SquareBed.stl" };
            string[] head = type.Contains("HEAD") ? new[] { "HeadRotArm.stl", "Head.stl" } : new[] { "Head.stl" };
            return table.Concat(head).ToArray();
        }
    }
}
