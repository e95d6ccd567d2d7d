/*
 * Checks that machines load from XML sample files, and tests the machine wizard, axis letter
 * mapping, the tool database reader and the lexer for NC program lines. The sample test walks the
 * Setups table. It reads each machine file through ReadXml and compares its machine type and
 * rotary letters with the table row. The other tests build machines, definitions or lexers in
 * code. Sample finds every file under the Samples folder beside the running test assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace BeldeNia.Tests
{
    public class MachineTests
    {
        //the combo box entries: machine file, MachType, part, program, rotary letters
        public static readonly string[][] Setups =
        {
            new[] { "3A", "XYZ", "3A", "3A", "" },
            new[] { "4A_A", "XYZA_TABLE", "4A_A", "4A_A", "A" },
            new[] { "4A_B", "XYZB_TABLE", "4A_B", "4A_B", "B" },
            new[] { "4AH_A", "XYZA_HEAD", "4AH_A", "4AH_A", "A" },
            new[] { "4AH_B", "XYZB_HEAD", "4AH_B", "4AH_B", "B" },
            new[] { "5A_AC", "XYZAC_TABLE_TABLE", "5A", "5A_AC", "AC" },
            new[] { "5A_BC", "XYZBC_TABLE_TABLE", "5A", "5A_BC", "BC" },
            new[] { "5AH_AB", "XYZAB_TABLE_HEAD", "5A", "5AH_AB", "AB" },
            new[] { "5AH_BA", "XYZBA_TABLE_HEAD", "5A", "5AH_BA", "BA" },
            new[] { "5AH_AC", "XYZAC_TABLE_HEAD", "5A", "5AH_AC", "AC" },
            new[] { "5AH_BC", "XYZBC_TABLE_HEAD", "5A", "5AH_BC", "BC" },
            new[] { "5AHH_AB", "XYZAB_HEAD_HEAD", "5A", "5AHH_AB", "AB" },
            new[] { "5AHH_BA", "XYZBA_HEAD_HEAD", "5A", "5AHH_BA", "BA" },
            new[] { "5AHH_AC", "XYZAC_HEAD_HEAD", "5A", "5AHH_AC", "AC" },
            new[] { "5AHH_BC", "XYZBC_HEAD_HEAD", "5A", "5AHH_BC", "BC" }
        };

        /// <summary>
        /// The path is built beside the running test assembly, so sample files have to be copied
        /// into a Samples folder of the build output for the tests to find them.
        /// </summary>
        public static string Sample(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Samples", name);
        }

        //as GarnoRen.ncView.UpdateMachine and UpdateToolDB read them
        public static T ReadXml<T>(string path)
        {
            // DTDs are skipped and no resolver is set, so the deserializer reads only the file's
            // own content and fetches nothing external.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            // The using block closes the file as soon as Deserialize returns.
            using (StreamReader reader = new StreamReader(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(XmlReader.Create(reader, settings));
        }

        [Fact]
        public void SampleMachineFilesGiveTheirMachType()
        {
            // There is one pass per table row, so the first failing row stops the test and later
            // rows go unchecked.
            foreach (string[] setup in Setups)
            {
                ncMachine mach = ReadXml<ncMachine>(Sample(setup[0] + ".xml"));
                Assert.Equal(setup[1], mach.Definition.MachType.ToString());
                // AxisLetters begins with the three linear axes, so Skip(3) leaves the rotary
                // slots. string.Concat writes null entries as nothing, so a machine with no rotary
                // axis matches the empty column, while "5A_AC" gives "AC".
                Assert.Equal(setup[4], string.Concat(mach.Definition.AxisLetters().Skip(3)));
                Assert.NotNull(mach.Lexer);
                // None of the sample machine files brings kinematic parts, unlike a wizard machine
                // built with IncludeKinSample.
                Assert.Empty(mach.Kin.Elements);
            }
        }

        [Fact]
        public void WizardAddsFamilyPartsOnlyWithKinSample()
        {
            // The same WizardParams object is reused below, so IncludeKinSample stays true once
            // set and only MachType changes for the later machines.
            ncMachine.WizardParams wizard = new ncMachine.WizardParams { MachType = ncMachine.WizardMachType.XYZAC_TABLE_TABLE };
            // Without IncludeKinSample the wizard adds no parts, even for a five-axis type.
            Assert.Empty(new ncMachine(wizard).Kin.Elements);
            wizard.IncludeKinSample = true;
            // Parts come back in a fixed order, and the assertion compares the STL names in that
            // order.
            Assert.Equal(new[] { "RoundBedRotArm.stl", "RoundBed.stl", "Head.stl" }, new ncMachine(wizard).Kin.Elements.Select(e => e.Part.StlFileName));
            wizard.MachType = ncMachine.WizardMachType.PLASMA_TUBE_5A;
            ncMachine plasma = new ncMachine(wizard);
            Assert.Equal(new[] { "PlasmaTowerZ2.stl", "PlasmaRotArm.stl", "PlasmaHeadHolder.stl", "PlasmaHead.stl" }, plasma.Kin.Elements.Select(e => e.Part.StlFileName));
            // The plasma tube type puts A and B in the two rotary slots.
            Assert.Equal(new[] { "A", "B" }, plasma.Definition.AxisLetters().Skip(3));
            wizard.MachType = ncMachine.WizardMachType.LASER_XYZ;
            Assert.Equal(new[] { "LaserHeadHolder.stl", "LaserHead.stl" }, new ncMachine(wizard).Kin.Elements.Select(e => e.Part.StlFileName));
        }

        [Fact]
        public void AxisLettersFollowMachTypeThenReMap()
        {
            // Both cases below give five entries. A lathe leaves both slots after X, Y and Z null.
            Assert.Equal(new string[] { null, null }, new ncDefinition { MachType = ncMachine.WizardMachType.LATHE_XZ_DIAMETER }.AxisLetters().Skip(3));
            // ReMap replaces letters in order from the start, so the four-axis head machine reads
            // U, V, W, B and its fifth slot stays null.
            Assert.Equal(new[] { "U", "V", "W", "B", null }, new ncDefinition { MachType = ncMachine.WizardMachType.XYZA_HEAD, ReMap = new[] { "U", "V", "W", "B" } }.AxisLetters());
        }

        [Fact]
        public void ToolDbGivesToolsWithHolder()
        {
            // The tool file's root is a list, so ReadXml is asked for List<ncTool> directly.
            List<ncTool> tools = ReadXml<List<ncTool>>(Sample("TOOL_DB.xml"));
            Assert.Equal(new[] { 1, 2 }, tools.Select(t => t.Nb));
            Assert.Equal(50, tools[0].HeightComp);
            // Holder height compensation is kept apart from the tool's own: 50 for the tool and 30
            // for its holder.
            Assert.Equal(30, tools[0].Holder.HeightComp);
            // A tool with no holder reads back with a null Holder.
            Assert.Null(tools[1].Holder);
            Assert.Equal(ncTool.ToolType.CYLINDER, tools[1].Type);
        }

        [Fact]
        public void LexerSplitsLineIntoStyledPieces()
        {
            // The lexer comes from a machine built with no arguments, so the expected styles are
            // that default machine's.
            ncLexer lexer = new ncMachine().Lexer;
            string line = "N10 G1 X-1.5 Y2 F300 S1000 T1 M3 #1=[#2+1] (cut)";
            // Each row of the table is one piece: column 0 is its start index, column 1 its length
            // and column 2 its style number.
            int[,] table = lexer.GetLineStyleTable(line);
            List<string> pieces = new List<string>();
            for (int r = 0; r < table.GetLength(0); r++)
                pieces.Add(line.Substring(table[r, 0], table[r, 1]) + ":" + table[r, 2]);
            // Spaces produce no piece. In the parameter assignment only #1, [, #2 and ] become
            // pieces, all with style 6, and "=" and "+1" get no piece of their own.
            Assert.Equal(new[] { "N10:1", "G1:2", "X-1.5:4", "Y2:4", "F300:5", "S1000:5", "T1:5", "M3:3", "#1:6", "[:6", "#2:6", "]:6", "(cut):0" }, pieces);
            // A line starting with ";" comes back as one style-0 piece covering all seven
            // characters, so the G1 and X1 after it are not styled.
            Assert.Equal(new[,] { { 0, 7, 0 } }, lexer.GetLineStyleTable("; G1 X1"));
            //GetStylesColor: one distinct colour an entry
            Assert.Equal(7, lexer.LexerEntries.Select(e => e.Color).Distinct().Count());
        }
    }
}
