/*
 * Connects an NC program text box, a job slider, a machine picker and jog buttons to the ncView
 * control, and keeps them in step with it. The viewer is started with the Key text before the
 * first selection is made. Choosing a machine resets the viewer, then loads the tool database,
 * machine, part and program, and finally parses the text box contents. When the viewer reports a
 * selection, the handler caches the current axes and tool in fields, updates the labels, and moves
 * the slider and caret. Those same controls call GotoId and GotoLine when the user moves them. The
 * jog buttons step the cached axes and push them back with SetPosition.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Start takes the Key text and runs before the first selection, so the viewer is
            // started before any machine, part or program is loaded into it.
            ncView.Start(Key);            
            comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// The license XML handed to ncView.Start in the constructor.
        /// </summary>
        private string Key = @"<License>
  <ExpirationDate>2026-01-22T23:59:59</ExpirationDate>
  <ID>TRIAL</ID>
  <Modules>
    <string>5AXIS</string>
  </Modules>
  <Signature>YOUR_LICENSE_SIGNATURE</Signature>
</License>";

        private void import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();

            if (dlg.ShowDialog() == true)
            {
                // ReadLines drops the line terminators, so the lines are re-joined with
                // Environment.NewLine before the same text is parsed by the viewer.
                textBox.Text = string.Join(Environment.NewLine, System.IO.File.ReadLines(dlg.FileName).ToList());
                ncView.LoadFile(textBox.Text);
            }
        }

        /// <summary>
        /// Last position and tool reported by the viewer, used as the base for the jog buttons;
        /// tool stays -1 until the first SelectionChanged.
        /// </summary>
        private double x = 0.0;
        private double y = 0.0;
        private double z = 0.0;
        private double rot1 = 0.0;
        private double rot2 = 0.0;
        private int tool = -1;

        private void ncView_FileLoaded(object sender, EventArgs e)
        {
            // The slider's maximum becomes JobMaxId, so dragging the slider can reach every id up
            // to the last one in the loaded program.
            slider.Maximum = ncView.JobMaxId;
        }

        private void reprocess_Click(object sender, RoutedEventArgs e)
        {
            // Re-parses whatever is currently in the text box, including manual edits.
            ncView.LoadFile(textBox.Text);
        }

        private void addStl_Click(object sender, EventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();            
            dlg.Filter = "stl|*.stl";

            if (dlg.ShowDialog() == true)
            {
                // Each chosen file is added to the parts already loaded; only clearStl_Click or a
                // machine change removes them.
                ncView.LoadPart(dlg.FileName, null, true);
            }
        }

        private void clearStl_Click(object sender, EventArgs e)
        {
            ncView.ClearParts();
        }

        private void play_Click(object sender, RoutedEventArgs e)
        {
            ncView.PauseSimulation();
            // The slider value is divided by 100, so a value of 50 gives a speed of 0.5. Pausing
            // first and then calling PlaySimulation means every click applies the current slider
            // speed.
            double speed = speedSlider.Value / 100;
            ncView.PlaySimulation(speed);
        }

        private void ncView_SelectionChanged(object source, GarnoRen.ncView.SelectionChangedEventArgs e)
        {
            // Invoke runs the block on the UI thread and waits for it to finish, because the
            // labels, slider and text box may only be touched on that thread. When the event is
            // already raised on the UI thread, the block runs directly.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // GetValue returns object, and the values are unboxed with these casts; a boxed
                // value of a different type would throw InvalidCastException.
                x = (double)ncView.GetValue(GarnoRen.ncView.ValueType.CURRENT_X);
                y = (double)ncView.GetValue(GarnoRen.ncView.ValueType.CURRENT_Y);
                z = (double)ncView.GetValue(GarnoRen.ncView.ValueType.CURRENT_Z);
                rot1 = (double)ncView.GetValue(GarnoRen.ncView.ValueType.CURRENT_ROT1);
                rot2 = (double)ncView.GetValue(GarnoRen.ncView.ValueType.CURRENT_ROT2);
                tool = (int)ncView.GetValue(GarnoRen.ncView.ValueType.TOOL_NUMBER);

                // With invariant culture and "0.000", 12.5 is shown as "X=12.500" whatever the
                // user's decimal separator is.
                xLabel.Content = "X=" + x.ToString("0.000", CultureInfo.InvariantCulture);
                yLabel.Content = "Y=" + y.ToString("0.000", CultureInfo.InvariantCulture);
                zLabel.Content = "Z=" + z.ToString("0.000", CultureInfo.InvariantCulture);

                rot1Label.Content = "ROT1=" + rot1.ToString("0.000", CultureInfo.InvariantCulture);
                rot2Label.Content = "ROT2=" + rot2.ToString("0.000", CultureInfo.InvariantCulture);

                // Negative ids are skipped. The slider moves only when it shows a different id, so
                // it does not re-send GotoId for the id already selected.
                if (e.Id >= 0 && e.Id != slider.Value)
                {
                    slider.Value = e.Id;
                }

                // The caret moves only for a non-negative line that differs from the caret's
                // current zero-based line. GetCharacterIndexFromLineIndex places it at the start
                // of that line, and ScrollToLine brings the line into view.
                if (e.Line >= 0 && e.Line != textBox.GetLineIndexFromCharacterIndex(textBox.CaretIndex))
                {
                    textBox.CaretIndex = textBox.GetCharacterIndexFromLineIndex(e.Line);
                    textBox.ScrollToLine(e.Line);
                }


            }));
        }

        private void slider_ValueChanged(object sender, EventArgs e)
        {
            // The cast truncates, so a slider value of 12.7 goes to id 12.
            ncView.GotoId((int)slider.Value);
        }

        private void textBox_SelectionChanged(object sender, EventArgs e)
        {
            // Sends the zero-based line that holds the caret, so clicking anywhere in a line
            // selects that line in the viewer.
            ncView.GotoLine(textBox.GetLineIndexFromCharacterIndex(textBox.CaretIndex));
        }

        private void comboBox_SelectionChanged(object sender, EventArgs e)
        {
            // The viewer's program and parts are emptied before the new machine is loaded, and the
            // tool database is reloaded on every change. The relative file names are resolved
            // against the working directory.
            ncView.LoadFile(string.Empty);
            ncView.ClearParts();
            ncView.LoadToolDB("TOOL_DB.xml");
            // An index outside 0 to 14 matches no case. In that case the text box keeps its old
            // text, which is then re-parsed against the freshly loaded tool database.
            switch (comboBox.SelectedIndex)
            {
                case 0: // 3-Axis
                    ncView.LoadMachine("3A.xml");
                    ncView.LoadPart("3A.stl");
                    // A missing file makes ReadLines throw here, so the final LoadFile call is not
                    // reached.
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("3A.nc"));
                    break;

                case 1: // 4-Axis AY
                    ncView.LoadMachine("4A_A.xml");
                    ncView.LoadPart("4A_A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("4A_A.nc"));
                    break;

                case 2: // 4-Axis BX
                    ncView.LoadMachine("4A_B.xml");
                    ncView.LoadPart("4A_B.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("4A_B.nc"));
                    break;

                case 3: // 4-Axis HY
                    ncView.LoadMachine("4AH_A.xml");
                    ncView.LoadPart("4AH_A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("4AH_A.nc"));
                    break;

                case 4: // 4-Axis HX
                    ncView.LoadMachine("4AH_B.xml");
                    ncView.LoadPart("4AH_B.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("4AH_B.nc"));
                    break;

                case 5: // 5-Axis AC
                    ncView.LoadMachine("5A_AC.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5A_AC.nc"));
                    break;

                case 6: // 5-Axis BC
                    ncView.LoadMachine("5A_BC.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5A_BC.nc"));
                    break;

                case 7: // 5-Axis HAB
                    ncView.LoadMachine("5AH_AB.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5AH_AB.nc"));
                    break;

                case 8: // 5-Axis HBA
                    ncView.LoadMachine("5AH_BA.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5AH_BA.nc"));
                    break;

                case 9: // 5-Axis HAC
                    ncView.LoadMachine("5AH_AC.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5AH_AC.nc"));
                    break;

                case 10: // 5-Axis HBC
                    ncView.LoadMachine("5AH_BC.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5AH_BC.nc"));
                    break;

                case 11: // 5-Axis HHAB
                    ncView.LoadMachine("5AHH_AB.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5AHH_AB.nc"));
                    break;

                case 12: // 5-Axis HHBA
                    ncView.LoadMachine("5AHH_BA.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5AHH_BA.nc"));
                    break;

                case 13: // 5-Axis HHAC
                    ncView.LoadMachine("5AHH_AC.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5AHH_AC.nc"));
                    break;

                case 14: // 5-Axis HHBC
                    ncView.LoadMachine("5AHH_BC.xml");
                    ncView.LoadPart("5A.stl");
                    textBox.Text = string.Join("\r\n", System.IO.File.ReadLines("5AHH_BC.nc"));
                    break;
            }
            // Runs after the machine and part for the chosen case are loaded, so the program is
            // parsed against them.
            ncView.LoadFile(textBox.Text);
        }

        /// <summary>
        /// Linear jogs move by 10 units from the cached position; for example, x of 0 becomes -10
        /// here.
        /// </summary>
        private void xm_Click(object sender, EventArgs e)
        {
            x -= 10.0;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        private void xp_Click(object sender, EventArgs e)
        {
            x += 10.0;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        private void ym_Click(object sender, EventArgs e)
        {
            y -= 10.0;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        private void yp_Click(object sender, EventArgs e)
        {
            y += 10.0;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        private void zm_Click(object sender, EventArgs e)
        {
            z -= 10.0;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        private void zp_Click(object sender, EventArgs e)
        {
            z += 10.0;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        /// <summary>
        /// Rotary jogs move by 0.1 per click; the other axes and the tool are sent unchanged from
        /// the cached values.
        /// </summary>
        private void r1m_Click(object sender, EventArgs e)
        {
            rot1 -= 0.1;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        private void r1p_Click(object sender, EventArgs e)
        {
            rot1 += 0.1;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        private void r2m_Click(object sender, EventArgs e)
        {
            rot2 -= 0.1;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }

        private void r2p_Click(object sender, EventArgs e)
        {
            rot2 += 0.1;
            ncView.SetPosition(x, y, z, rot1, rot2, tool, -1);
        }
    }
}
