/*
 * Hosts an OpenTK WPF surface that simulates and displays a machining program. It builds a machine
 * from wizard parameters or from a custom XML or DLL description, feeds program text to a job
 * interpreter, and hands the resulting moves to a BeldeNia view for rendering. Start must run
 * first, because it creates the view, machine, tool list and job and then wires the input and view
 * events. Display options live in one static object shared by every instance. A state field
 * switches between editing, timed simulation driven by the view's Refresh event, and an input mode
 * that blocks navigation.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using OpenTK.Wpf;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using BeldeNia;
using BeldeNia.View;
using System.ComponentModel;
using System.Windows.Input;

namespace GarnoRen
{

    /// <summary>
    /// WPF control wrapping the native view. Host windows and editors use its public members to
    /// load programs, navigate moves and read values, and most of them return early while the view
    /// is still null.
    /// </summary>
    public class ncView : GLWpfControl
    {
        //control state  ---control = mouse / keyboard
        public enum ViewState
        {
            /// <summary>
            /// Normal mode: the view can select moves, and GotoId and GotoLine are honoured.
            /// </summary>
            EDIT,
            /// <summary>
            /// Entered through PlaySimulation. The view's Refresh handler then advances the
            /// selection over time, while GotoId and GotoLine ignore requests.
            /// </summary>
            SIMULATION,
            /// <summary>
            /// Blocks most commands as well as the Refresh and MoveSelected handlers; when loading
            /// ends in this state the view only recenters.
            /// </summary>
            INPUT
        }
        /// <summary>
        /// Plain public field with no change notification, so assigning it directly skips the speed
        /// and position updates done by PlaySimulation, PauseSimulation and StopSimulation.
        /// </summary>
        [Browsable(false)]
        public ViewState State = ViewState.EDIT;
        

        //basic camera orientation
        public enum CamView
        {
            /// <summary>
            /// Cast by numeric value to ncViewOptions.CameraView in CameraView, so the member order
            /// must match that enum.
            /// </summary>
            XY,
            YZ,
            XZ,
            XYinv,
            YZinv,
            XZinv,
            ISO1,
            ISO2,
            ISO3,
            ISO4,
            COMPASS
        }
        public enum CamRoll
        {
            /// <summary>
            /// Cast by numeric value to ncViewOptions.CameraRoll in CameraRoll, so the order must
            /// stay aligned with it.
            /// </summary>
            R0,
            R90,
            R180,
            R270
        }

        //export format for input / output actions
        public enum IsoType
        {
            /// <summary>
            /// Converted by numeric value to ncMachine.WizardIsoType through InputType, so the
            /// member order matters.
            /// </summary>
            GCODE_LIGHT,
            GCODE_EXTENDED,
            GCODE_BMACROS,
            CL_DATA_FILE,
            TCP
        }
        public enum MachineType
        {
            /// <summary>
            /// Passed by numeric value into ncMachine.WizardMachType through MachType. It only
            /// takes effect when a machine is built from WizardParams, in Start or in UpdateMachine
            /// without a custom file.
            /// </summary>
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

        public enum MouseInputs
        {
            LEFT_MID_RIGHT,
            LEFT_RIGHT_MID,
            MID_LEFT_RIGHT,
            MID_RIGHT_LEFT,
            RIGHT_LEFT_MID,
            RIGHT_MID_LEFT
        }

        //machine descriptor
        private ncMachine Mach;
        //internal tool bank
        private List<ncTool> ToolDb;
        //code interpreter
        private ncJob Job;
        //3D view widget
        private BeldeNia.View.ncView View;
        //global display options
        private static ncViewOptions ViewOpts;

        /// <summary>
        /// Runs once before any instance is created. Because ViewOpts is static, the options object
        /// and every property that writes through it are shared by all ncView controls.
        /// </summary>
        static ncView()
        {
            ViewOpts = new ncViewOptions();
            // BufferCheck is switched on here for every instance; no property of this control
            // exposes it.
            ViewOpts.BufferCheck = true;
        }

        //machine constructor determination
        private ncMachine.WizardParams WizardParams = new ncMachine.WizardParams();

        //job advanced manager
        private bool SimulationRefresh = false;
        /// <summary>
        /// Multiplier for the simulated time added per refresh tick. PlaySimulation sets or doubles
        /// it, while MoveSelected and the end of a run reset it to 1.
        /// </summary>
        private double SimulationSpeed = 1;

        //mouse manage private
        private int DownMouseX = 0;
        /// <summary>
        /// Pixel anchor of the last mouse press. Pan and rotate compute their deltas from it and
        /// receive it by ref, so the view can move the anchor as a drag proceeds.
        /// </summary>
        private int DownMouseY = 0;

        //current position
        private ncCoord CurrentP = new ncCoord();
        /// <summary>
        /// Last computed tool position (CurrentP) and rotary angles (CurrentA, with rot1 in X, rot2
        /// in Y and Z left at 0). GetValue's CURRENT_* values report these even when nothing is
        /// selected.
        /// </summary>
        private ncCoord CurrentA = new ncCoord();

        //job editor
        [Browsable(false)]
        public int JobMaxId => Job.MoveList.Count();
        /// <summary>
        /// CurrentId is the view's selected move index; -1 means nothing is selected.
        /// </summary>
        [Browsable(false)]
        public int CurrentId => View.SelId;
        /// <summary>
        /// CurrentLine maps the selection to its program line and returns -1 without indexing the
        /// move list when there is no selection.
        /// </summary>
        [Browsable(false)]
        public int CurrentLine => CurrentId == -1 ? -1 : Job.MoveList[CurrentId].Line;

        //view properties
        [Category("ncView")]
        public double RefreshTime
        {
            get
            {
                return ViewOpts.RefreshTime;
            }
            set
            {
                // Out-of-range values fall back to 30 rather than being clamped: 10 or 300 become
                // 30, while 60 is kept. The simulation step in the Refresh handler divides by this
                // value.
                if (value < 15 || value > 240)
                    ViewOpts.RefreshTime = 30;
                else
                    ViewOpts.RefreshTime = value;
            }
        }
        [Category("ncView")]
        public double CompassSize
        {
            get
            {
                return ViewOpts.CompassSize;
            }
            set
            {
                // Negative sizes fall back to 0.75; zero is accepted as given.
                if (value < 0)
                    ViewOpts.CompassSize = 0.75;
                else
                    ViewOpts.CompassSize = value;
            }
        }
        [Category("ncView")]
        public bool HideTools
        {
            get { return ViewOpts.HideTools; }
            set { ViewOpts.HideTools = value; }
        }
        [Category("ncView")]
        public bool HideCompass
        {
            // The compass flag is stored in the options' HideRef field.
            get { return ViewOpts.HideRef; }
            set { ViewOpts.HideRef = value; }
        }
        [Category("ncView")]
        public bool HideAxis
        {
            get { return ViewOpts.HideAxis; }
            set { ViewOpts.HideAxis = value; }
        }
        [Category("ncView")]
        public bool HideRapids
        {
            get { return ViewOpts.HideRapids; }
            set { ViewOpts.HideRapids = value; }
        }
        [Category("ncView")]
        public bool HideKin
        {
            get { return ViewOpts.HideKin; }
            set { ViewOpts.HideKin = value; }
        }
        [Category("ncView")]
        public bool HideParts
        {
            get { return ViewOpts.HideParts; }
            set { ViewOpts.HideParts = value; }
        }
        [Category("ncView")]
        public bool HideStock
        {
            get { return ViewOpts.HideStock; }
            set { ViewOpts.HideStock = value; }
        }
        [Category("ncView")]
        public CamView CameraView
        {
            get { return (CamView)ViewOpts.DefaultView; }
            set { ViewOpts.DefaultView = (ncViewOptions.CameraView)value; }
        }
        [Category("ncView")]
        public CamRoll CameraRoll
        {
            get { return (CamRoll)ViewOpts.DefaultRoll; }
            set { ViewOpts.DefaultRoll = (ncViewOptions.CameraRoll)value; }
        }
        [Category("ncView")]
        public IsoType InputType
        {
            get { return (IsoType)WizardParams.IsoType; }
            set { WizardParams.IsoType = (ncMachine.WizardIsoType)value; }
        }
        [Category("ncView")]
        public MachineType MachType
        {
            get
            {
                // Only WizardParams is read and written here, so a machine that already exists
                // keeps its kinematics until UpdateMachine rebuilds it.
                return (MachineType)WizardParams.MachType;
            }
            set
            {
                WizardParams.MachType = (ncMachine.WizardMachType)value;
            }
        }

        [Category("ncView")]
        public Color BackGroundColorBot
        {
            get
            {
                // Colors cross between WPF and System.Drawing by RGB only, and alpha is dropped: a
                // color set with alpha 128 reads back with alpha 255. Every color property below
                // follows the same pattern.
                return Color.FromRgb(ViewOpts.BackGroundColorBot.R, ViewOpts.BackGroundColorBot.G, ViewOpts.BackGroundColorBot.B);
            }
            set
            {
                ViewOpts.BackGroundColorBot =System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color BackGroundColorTop
        {
            get
            {
                return Color.FromRgb(ViewOpts.BackGroundColorTop.R, ViewOpts.BackGroundColorTop.G, ViewOpts.BackGroundColorTop.B);
            }
            set
            {
                ViewOpts.BackGroundColorTop = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color RapidColor
        {
            get
            {
                return Color.FromRgb(ViewOpts.RapidColor.R, ViewOpts.RapidColor.G, ViewOpts.RapidColor.B);
            }
            set
            {
                ViewOpts.RapidColor = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color SelectionColor
        {
            get
            {
                return Color.FromRgb(ViewOpts.SelColor.R, ViewOpts.SelColor.G, ViewOpts.SelColor.B);
            }
            set
            {
                ViewOpts.SelColor = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color XAxisColor
        {
            get
            {
                return Color.FromRgb(ViewOpts.XAxisColor.R, ViewOpts.XAxisColor.G, ViewOpts.XAxisColor.B);
            }
            set
            {
                ViewOpts.XAxisColor = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }

        [Category("ncView")]
        public Color YAxisColor
        {
            get
            {
                return Color.FromRgb(ViewOpts.YAxisColor.R, ViewOpts.YAxisColor.G, ViewOpts.YAxisColor.B);
            }
            set
            {
                ViewOpts.YAxisColor = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color ZAxisColor
        {
            get
            {
                return Color.FromRgb(ViewOpts.ZAxisColor.R, ViewOpts.ZAxisColor.G, ViewOpts.ZAxisColor.B);
            }
            set
            {
                ViewOpts.ZAxisColor = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }

        [Category("ncView")]
        public Color FeedColor0
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor0.R, ViewOpts.FeedColor0.G, ViewOpts.FeedColor0.B);
            }
            set
            {
                ViewOpts.FeedColor0 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor1
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor1.R, ViewOpts.FeedColor1.G, ViewOpts.FeedColor1.B);
            }
            set
            {
                ViewOpts.FeedColor1 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor2
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor2.R, ViewOpts.FeedColor2.G, ViewOpts.FeedColor2.B);
            }
            set
            {
                ViewOpts.FeedColor2 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor3
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor3.R, ViewOpts.FeedColor3.G, ViewOpts.FeedColor3.B);
            }
            set
            {
                ViewOpts.FeedColor3 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor4
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor4.R, ViewOpts.FeedColor4.G, ViewOpts.FeedColor4.B);
            }
            set
            {
                ViewOpts.FeedColor4 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor5
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor5.R, ViewOpts.FeedColor5.G, ViewOpts.FeedColor5.B);
            }
            set
            {
                ViewOpts.FeedColor5 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor6
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor6.R, ViewOpts.FeedColor6.G, ViewOpts.FeedColor6.B);
            }
            set
            {
                ViewOpts.FeedColor6 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor7
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor7.R, ViewOpts.FeedColor7.G, ViewOpts.FeedColor7.B);
            }
            set
            {
                ViewOpts.FeedColor7 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor8
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor8.R, ViewOpts.FeedColor8.G, ViewOpts.FeedColor8.B);
            }
            set
            {
                ViewOpts.FeedColor8 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }
        [Category("ncView")]
        public Color FeedColor9
        {
            get
            {
                return Color.FromRgb(ViewOpts.FeedColor9.R, ViewOpts.FeedColor9.G, ViewOpts.FeedColor9.B);
            }
            set
            {
                ViewOpts.FeedColor9 = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
            }
        }

        /// <summary>
        /// The setter stores the array reference in WizardParams, so later changes made to the same
        /// array are seen there too.
        /// </summary>
        [Browsable(false)]
        public string[] ReMap
        {
            get
            {
                return WizardParams.ReMap;
            }
            set
            {
                WizardParams.ReMap = value;
            }
        }

        /// <summary>
        /// MaterialDepth and Zoffset are applied only when UpdateMachine builds the machine from
        /// the wizard because no custom file exists. Zoffset becomes the reference shift Z and
        /// MaterialDepth the cut depth.
        /// </summary>
        [Browsable(false)]
        public double MaterialDepth { get; set; }
        [Browsable(false)]
        public double Zoffset { get; set; }
        /// <summary>
        /// Path to either an XML machine description or a .dll exposing CustomMachine.Main with
        /// GetReader. LoadMachine sets it and UpdateMachine reads it.
        /// </summary>
        [Browsable(false)]
        public string CustomMachineFile { get; set; }

        /// <summary>
        /// An empty string gives an empty tool list in UpdateToolDB; LoadToolDB sets this path and
        /// reads the file at once.
        /// </summary>
        [Browsable(false)]
        public string CustomToolDbFile { get; set; }
        [Browsable(false)]
        public bool IncludeKinSample
        {
            get { return WizardParams.IncludeKinSample; }
            set { WizardParams.IncludeKinSample = value; }
        }


        /// <summary>
        /// Does nothing; the view, machine and job only exist after Start.
        /// </summary>
        public ncView()
        {
        }

        /// <summary>
        /// Start and end points of a measurement reported by the view, forwarded through
        /// MeasureEvent.
        /// </summary>
        public class MeasureEventArgs : EventArgs
        {
            public double X0;
            public double Y0;
            public double Z0;
            public double X1;
            public double Y1;
            public double Z1;
            public MeasureEventArgs(double x0, double y0, double z0, double x1, double y1, double z1)
            {
                X0 = x0;
                Y0 = y0;
                Z0 = z0;
                X1 = x1;
                Y1 = y1;
                Z1 = z1;
            }
        }
        public delegate void MeasureEventHandler(object source, MeasureEventArgs e);
        public event MeasureEventHandler MeasureEvent;

        public class SelectionChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Move index and program line of the new selection; both are -1 when the selection is
            /// cleared to the home position.
            /// </summary>
            public int Line;
            public int Id;
            public SelectionChangedEventArgs(int id, int line)
            {
                Line = line;
                Id = id;
            }
        }
        public delegate void SelectionChangedEventHandler(object source, SelectionChangedEventArgs e);
        public event SelectionChangedEventHandler SelectionChanged;
        /// <summary>
        /// Raised by GotoId, simulation steps, view picks, StopSimulation and the end of loading,
        /// but not by SetPosition or PauseSimulation.
        /// </summary>
        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            SelectionChanged?.Invoke(this, e);
        }

        // File loaded event
        public event EventHandler FileLoaded;

        //OnPaint (design mode)
        protected override void OnRender(DrawingContext drawingContext)
        {
            // In the designer no GL context exists, so a gradient preview showing the control name
            // is drawn instead of calling the GL control's rendering.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                Rect rect = new Rect(0, 0, RenderSize.Width, RenderSize.Height);
                // An angle of 90 runs the gradient from BackGroundColorTop at the top to
                // BackGroundColorBot at the bottom.
                LinearGradientBrush gradientBrush = new LinearGradientBrush(BackGroundColorTop, BackGroundColorBot, 90.0);
                drawingContext.DrawRectangle(gradientBrush, null, rect);

                // Modifier la taille du texte "ncView" (texte en plus grand)
                double textSize = Math.Min(RenderSize.Width, RenderSize.Height) / 10;

                // Calculer la luminance des couleurs de fond
                double luminance = (0.2126 * BackGroundColorBot.R / 255.0) + (0.7152 * BackGroundColorBot.G / 255.0) + (0.0722 * BackGroundColorBot.B / 255.0);
                // The two background luminances use the standard relative luminance weights and
                // are then averaged. For example, a white top and a black bottom give (1 + 0) / 2
                // = 0.5.
                luminance += (0.2126 * BackGroundColorTop.R / 255.0) + (0.7152 * BackGroundColorTop.G / 255.0) + (0.0722 * BackGroundColorTop.B / 255.0);
                luminance *= 0.5;

                // Déterminer la couleur du texte en fonction de la luminance
                Color color = Colors.White;
                // Only a value strictly above 0.5 switches to black text, so the white and black
                // example above still gets white text.
                if (luminance > 0.5)
                {
                    color = Colors.Black;
                }

                // Dessiner le texte au centre du backgound

                FormattedText formattedText = new FormattedText("ncView", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Arial"), textSize, new SolidColorBrush(color));
                // Centers the text. With a 400 by 300 area the text size is 300 / 10 = 30 units.
                double x = (RenderSize.Width - formattedText.Width) / 2;
                double y = (RenderSize.Height - formattedText.Height) / 2;
                drawingContext.DrawText(formattedText, new Point(x, y));
            }
            else
            {
                base.OnRender(drawingContext);
            }
        }






        //START
        public void Start(string key = "")
        {
            //view
            Start(new GLWpfControlSettings());
            // Created after the GL control has been started by the overload call above; the key is
            // passed to the view unchanged.
            View = new BeldeNia.View.ncView(ViewOpts, key);

            //machine
            IntPtr hWnd = new WindowInteropHelper(Application.Current.MainWindow).EnsureHandle();
            // The native context is bound to the application's main window handle, which
            // EnsureHandle creates if the window has not been shown yet.
            // Application.Current.MainWindow must therefore already exist.
            View.IniGraphicContext(hWnd);
            
            ToolDb = new List<ncTool>();
            // The first machine always comes from WizardParams; a custom machine file is only read
            // by UpdateMachine.
            Mach = new ncMachine(WizardParams);




            Job = new ncJob();
            // Both handlers refresh the job's tool list and reload the view, so the view is
            // reloaded from the job's current moves whether processing finishes or is killed.
            Job.ProcessKilled += (s, ea) => { 
                    Job.UpdateToolList(ToolDb);
                    View.LoadJobAsync(Job, Mach.Kin); 
            };
            Job.EndProcessing += (s, ea) => { 
                    Job.UpdateToolList(ToolDb);
                    View.LoadJobAsync(Job, Mach.Kin); 
            };




            // Process is called here before the input and view handlers are wired, whereas later
            // updates go through ProcessAsync.
            Job.Process(Mach, true);
            Job.UpdateToolList(ToolDb);


            //events manager
            IniCtrl();
        }

        //light update
        public void UpdateView()
        {
            //check
            if (View == null)
                return;
            //perform
            View.Clear();
            // Pushes the shared options after clearing, then reprocesses the whole program (-1,
            // -1, as in LoadFile). The EndProcessing handler from Start reloads the view when
            // processing is done.
            View.UpdateViewOpts(ViewOpts);
            Job.ProcessAsync(Mach, true, -1, -1);
        }

        //device selection from xml (m/c known by wizard builder, mill or lathe)
        public void UpdateMachine()
        {
            //check
            if (View == null)
                return;
            //perform
            if (System.IO.File.Exists(CustomMachineFile))
            {
                // Any failure while loading, deserializing or resolving paths falls into the catch
                // below, which resets both the machine and the tool list.
                try
                {
                    XmlSerializer deserialiser = new XmlSerializer(typeof(ncMachine));
                    StreamReader reader = null;

                    // The extension test is case-sensitive: only a lowercase .dll is treated as an
                    // assembly, and anything else is read as XML.
                    if (Path.GetExtension(CustomMachineFile) == ".dll")
                    {
                        //custom machine assembly provides the description reader
                        Assembly assembly = Assembly.LoadFrom(CustomMachineFile);
                        // The assembly must expose a type CustomMachine.Main with a parameterless
                        // constructor and a public GetReader method returning a StreamReader. If
                        // the type is missing, reader stays null, XmlReader.Create throws, and the
                        // fallback below takes over.
                        Type type = assembly.GetType("CustomMachine.Main");
                        if (type != null)
                        {
                            MethodInfo method = type.GetMethod("GetReader");
                            object instance = Activator.CreateInstance(type);
                            reader = (StreamReader)method.Invoke(instance, null);
                        }
                    }
                    else
                    {
                        reader = new StreamReader(CustomMachineFile);
                    }

                    // DTD processing is ignored and no resolver is set, so DTDs and external
                    // entities are not fetched while the XML is read.
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                    // Disposes the reader, whichever source produced it.
                    using (reader)
                    {
                        Mach = (ncMachine)deserialiser.Deserialize(XmlReader.Create(reader, settings));
                    }

                    // An STL path that does not exist as given is retried relative to the machine
                    // file's folder. The new path is kept only if that file exists; otherwise the
                    // original stays. For example, head.stl with the machine file in folder M
                    // becomes M\head.stl.
                    foreach (var ele in Mach.Kin.Elements)
                    {
                        if (!System.IO.File.Exists(ele.Part.StlFileName))
                        {
                            string newStlFileName = Path.Combine(Path.GetDirectoryName(CustomMachineFile), ele.Part.StlFileName);
                            if (System.IO.File.Exists(newStlFileName))
                            {
                                ele.Part.StlFileName = newStlFileName;
                            }
                        }
                    }
                    // Tool and holder STL paths get the same lookup, against the machine file's
                    // folder rather than the tool database file's folder.
                    foreach (var tool in ToolDb)
                    {
                        if (tool.Type == ncTool.ToolType.STL)
                        {
                            if (!System.IO.File.Exists(tool.StlFileName))
                            {
                                string newStlFileName = Path.Combine(Path.GetDirectoryName(CustomMachineFile), tool.StlFileName);
                                if (System.IO.File.Exists(newStlFileName))
                                {
                                    tool.StlFileName = newStlFileName;
                                }
                            }
                        }
                        if (tool.Holder != null)
                        {
                            if (tool.Holder.Type == ncHolder.HolderType.STL)
                            {
                                if (!System.IO.File.Exists(tool.Holder.StlFileName))
                                {
                                    string newStlFileName = Path.Combine(Path.GetDirectoryName(CustomMachineFile), tool.Holder.StlFileName);
                                    if (System.IO.File.Exists(newStlFileName))
                                    {
                                        tool.Holder.StlFileName = newStlFileName;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // The fallback uses fresh default wizard parameters, not the configured
                    // WizardParams, and it also empties the tool list loaded by UpdateToolDB.
                    Mach = new ncMachine(new ncMachine.WizardParams());        //fallback
                    ToolDb = new List<ncTool>();  //fallback
                }
            }
            else
            {
                // With no custom file, the machine is rebuilt from the current wizard properties.
                // Only this path applies Zoffset and MaterialDepth.
                Mach = new ncMachine(WizardParams);      //wizard construction
                Mach.Definition.ReferenceShift.XYZ.Z = Zoffset;
                Mach.Definition.DepthCut = MaterialDepth;
            }
            // Kinematics are reloaded before the whole program is reprocessed against the new
            // machine.
            View.LoadKin(Mach.Kin);
            Job.ProcessAsync(Mach, true, -1, -1);
        }
        public void UpdateToolDB()
        {
            //check
            if (CustomToolDbFile == "")
            {
                // An empty path clears the tool list. A null path is not equal to the empty
                // string, so it goes through the branch below instead.
                ToolDb = new List<ncTool>();
            }
            else
            {
                // A missing file first empties the list; the read below then fails and the empty
                // catch keeps that empty list. For an existing file that cannot be deserialized,
                // the catch keeps the previous list.
                if (!System.IO.File.Exists(CustomToolDbFile))
                    ToolDb = new List<ncTool>();
                //perform
                try
                {
                    XmlSerializer deserialiser = new XmlSerializer(typeof(List<ncTool>));
                    using (StreamReader reader = new StreamReader(CustomToolDbFile))
                    {
                        // Same DTD and resolver settings as the machine reader.
                        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                        ToolDb = (List<ncTool>)deserialiser.Deserialize(XmlReader.Create(reader, settings));
                    }
                }
                catch
                {

                }
            }
            if (View == null)
                return;
            // Reattaches the tools to the job and reloads the view without reparsing the program;
            // skipped before Start.
            Job.UpdateToolList(ToolDb);
            View.LoadJobAsync(Job, Mach.Kin);
        }


        //get syntaxic colors
        public List<System.Drawing.Color> GetStylesColor()
        {
            //check
            if (View == null)
                return new List<System.Drawing.Color>();
            // One color per lexer entry, in lexer entry order; an empty list before Start.
            return Mach.Lexer.LexerEntries.Select(item => item.Color).ToList();
        }

        public List<System.Drawing.Color> GetStylesColor(System.Drawing.Color backgroundColor)
        {
            //check
            if (View == null)
                return new List<System.Drawing.Color>();
            List<System.Drawing.Color> colors = Mach.Lexer.LexerEntries.Select(item => item.Color).ToList();
            List<System.Drawing.Color> lighterDarkerColors = new List<System.Drawing.Color>();

            foreach (var color in colors) {
                // A color whose brightness is within 0.5 of the background's is shifted on each
                // channel by 0.3 × 255, truncated to 76. It is made darker on a bright background,
                // lighter on a dark one, and clamped to 0..255. For example, on white (brightness
                // 1) the color 200,200,200 (brightness about 0.78) becomes 124,124,124.
                float colorDif = Math.Abs(color.GetBrightness() - backgroundColor.GetBrightness());
                if (colorDif < 0.5) {
                    float coeff = backgroundColor.GetBrightness() > 0.5 ? -0.3f : 0.3f;
                    int r = Math.Max(0, Math.Min(255, color.R + (int)(255 * coeff)));
                    int g = Math.Max(0, Math.Min(255, color.G + (int)(255 * coeff)));
                    int b = Math.Max(0, Math.Min(255, color.B + (int)(255 * coeff)));
                    // Alpha is not carried over, so the adjusted colors are opaque.
                    lighterDarkerColors.Add(System.Drawing.Color.FromArgb(r, g, b));
                }
                else {
                    // A color differing from the background by 0.5 or more in brightness is
                    // returned unchanged.
                    lighterDarkerColors.Add(color);
                }
            }

            return lighterDarkerColors;
        }

        //get style id from a code line
        public int[,] GetLineStyleTable(string line)
        {
            //check
            if (View == null)
                return new int[0,0];
            // Returns the lexer's style table for one line; before Start it returns an empty 0 by
            // 0 table.
            return Mach.Lexer.GetLineStyleTable(line);
        }
        public List<int> GetToolCalls()
        {
            List<int> toolCalls = new List<int>();
            // Tool numbers are returned in Job.ToolList order, as last refreshed by
            // UpdateToolList.
            foreach (ncTool tool in Job.ToolList) {
                toolCalls.Add(tool.Nb);
            }

            return toolCalls;
        }
        public string GetFileName()
        {
            return Job.FileName;
        }
        public string GetFileContent()
        {
            // Text as last given to the job. LoadFile normalizes it to CRLF, the partial LoadFile
            // blanks lines outside its window, and LoadMoves leaves it empty.
            return Job.Text;
        }

        public enum ValueType
        {
            /// <summary>
            /// Keys for GetValue. TYPE, MODE and TOOL_NUMBER come back as int, VARIABLE_* as lists,
            /// CURRENT_* from CurrentP and CurrentA, and the rest from the selected move. All
            /// values are boxed in an object.
            /// </summary>
            TYPE,
            MODE,
            TOOL_NUMBER,
            TARGET_X,
            TARGET_Y,
            TARGET_Z,
            TARGET_ROT1,
            TARGET_ROT2,
            ORIGIN_X,
            ORIGIN_Y,
            ORIGIN_Z,
            ORIGIN_ROT1,
            ORIGIN_ROT2,
            CURRENT_X,
            CURRENT_Y,
            CURRENT_Z,
            CURRENT_ROT1,
            CURRENT_ROT2,
            ARC_CENTER_X,
            ARC_CENTER_Y,
            ARC_CENTER_Z,
            ARC_RADIUS,
            LENGTH,
            FEED_RATE,
            SPINDLE_SPEED,
            PROGRESS_TIME,
            PROGRESS,
            VARIABLE_NAMES,
            VARIABLE_VALUES
        }

        public object GetValue(ValueType type)
        {
            // Without a valid selection, defaults are returned: -1 for TYPE, MODE and TOOL_NUMBER,
            // 0.0 for move values, and empty lists for variables. CURRENT_* still report the last
            // computed position.
            if (CurrentId < 0 || CurrentId >= Job.MoveList.Count)
            {
                switch (type)
                {
                    case ValueType.TYPE:
                    case ValueType.MODE:
                    case ValueType.TOOL_NUMBER:
                        return -1;
                    case ValueType.CURRENT_X:
                        return CurrentP.X;
                    case ValueType.CURRENT_Y:
                        return CurrentP.Y;
                    case ValueType.CURRENT_Z:
                        return CurrentP.Z;
                    case ValueType.CURRENT_ROT1:
                        return CurrentA.X;
                    case ValueType.CURRENT_ROT2:
                        return CurrentA.Y;
                    case ValueType.TARGET_X:
                    case ValueType.TARGET_Y:
                    case ValueType.TARGET_Z:
                    case ValueType.TARGET_ROT1:
                    case ValueType.TARGET_ROT2:
                    case ValueType.ORIGIN_X:
                    case ValueType.ORIGIN_Y:
                    case ValueType.ORIGIN_Z:
                    case ValueType.ORIGIN_ROT1:
                    case ValueType.ORIGIN_ROT2:
                    case ValueType.ARC_CENTER_X:
                    case ValueType.ARC_CENTER_Y:
                    case ValueType.ARC_CENTER_Z:
                    case ValueType.ARC_RADIUS:
                    case ValueType.LENGTH:
                    case ValueType.FEED_RATE:
                    case ValueType.SPINDLE_SPEED:
                    case ValueType.PROGRESS_TIME:
                    case ValueType.PROGRESS:
                        return 0.0;
                    case ValueType.VARIABLE_NAMES:
                        return new List<string>();
                    case ValueType.VARIABLE_VALUES:
                        return new List<object>();
                }
            }
            else
            {
                switch (type)
                {
                    case ValueType.TYPE:
                        // The move type enum is shifted down by one, so underlying value 1 is
                        // reported as 0.
                        return (int)Job.MoveList[CurrentId].Type - 1;
                    case ValueType.MODE:
                        return (int)Job.MoveList[CurrentId].Mode;
                    case ValueType.TOOL_NUMBER:
                        return Job.MoveList[CurrentId].ToolNb;
                    case ValueType.TARGET_X:
                        return Job.MoveList[CurrentId].P.X;
                    case ValueType.TARGET_Y:
                        return Job.MoveList[CurrentId].P.Y;
                    case ValueType.TARGET_Z:
                        return Job.MoveList[CurrentId].P.Z;
                    case ValueType.TARGET_ROT1:
                        return Job.MoveList[CurrentId].A.X;
                    case ValueType.TARGET_ROT2:
                        return Job.MoveList[CurrentId].A.Y;
                    case ValueType.ORIGIN_X:
                        return Job.MoveList[CurrentId].P0.X;
                    case ValueType.ORIGIN_Y:
                        return Job.MoveList[CurrentId].P0.Y;
                    case ValueType.ORIGIN_Z:
                        return Job.MoveList[CurrentId].P0.Z;
                    case ValueType.ORIGIN_ROT1:
                        return Job.MoveList[CurrentId].A0.X;
                    case ValueType.ORIGIN_ROT2:
                        return Job.MoveList[CurrentId].A0.Y;
                    // Current values come from the position computed for the selection by
                    // GetPosFromProgress, not from the move's own target P.
                    case ValueType.CURRENT_X:
                        return CurrentP.X;
                    case ValueType.CURRENT_Y:
                        return CurrentP.Y;
                    case ValueType.CURRENT_Z:
                        return CurrentP.Z;
                    case ValueType.CURRENT_ROT1:
                        return CurrentA.X;
                    case ValueType.CURRENT_ROT2:
                        return CurrentA.Y;
                    case ValueType.ARC_CENTER_X:
                        return Job.MoveList[CurrentId].C.X;
                    case ValueType.ARC_CENTER_Y:
                        return Job.MoveList[CurrentId].C.Y;
                    case ValueType.ARC_CENTER_Z:
                        return Job.MoveList[CurrentId].C.Z;
                    case ValueType.ARC_RADIUS:
                        return Job.MoveList[CurrentId].R;
                    case ValueType.LENGTH:
                        return Job.MoveList[CurrentId].Length;
                    case ValueType.FEED_RATE:
                        return Job.MoveList[CurrentId].F;
                    case ValueType.SPINDLE_SPEED:
                        return Job.MoveList[CurrentId].S;
                    case ValueType.PROGRESS:
                        return Job.MoveList[CurrentId].Progress;
                    case ValueType.PROGRESS_TIME:
                        return Job.MoveList[CurrentId].ProgressTime;
                    // Names and values are sorted with the same keys over the same source, so
                    // index i in both lists refers to the same variable. The order is by leading
                    // letter prefix, then by trailing number: V2 comes before V10, and A5 before
                    // V1.
                    case ValueType.VARIABLE_NAMES:
                        return Job.MoveList[CurrentId].Vars
                            .OrderBy(obj => GetNamePrefix(obj.Name))       // Tri par groupe
                            .ThenBy(obj => GetNameNumber(obj.Name))        // Tri numérique à l'intérieur du groupe
                            .Select(obj => obj.Name)
                            .ToList();
                    case ValueType.VARIABLE_VALUES:
                        return Job.MoveList[CurrentId].Vars.OrderBy(obj => GetNamePrefix(obj.Name)).ThenBy(obj => GetNameNumber(obj.Name)).Select(obj => obj.Value).ToList();
                }
            }
            // Reached only for a value not handled in the switches above.
            return null;
        }

        //find id from position (for cross-checking) comparaison 6 pos
        public int GetLinefromPosition(double x, double y, double z, double tol = 0.0001)  //3 coord
        {
            ncMove move = ncFcts.GetMoveFromPos(Job.MoveList, Mach.Kin, tol, new ncCoord(x, y, z));
            if (move != null)
                return move.Line;
            else
                return -1;
            
        }
        /// <summary>
        /// Same lookup, with rot1 and rot2 packed into X and Y of the angle coordinate and Z set to
        /// 0.
        /// </summary>
        public int GetLinefromPosition(double x, double y, double z, double rot1, double rot2, double tol = 0.0001)  //5 coord
        {
            ncMove move = ncFcts.GetMoveFromPos(Job.MoveList, Mach.Kin, tol, new ncCoord(x, y, z), new ncCoord(rot1, rot2, 0));
            if (move != null)
                return move.Line;
            else
                return -1;
        }

        /// <summary>
        /// Places the displayed tool at an external position without selecting a program move;
        /// Start must have run, since the job and machine are used directly.
        /// </summary>
        public void SetPosition(double x, double y, double z, int toolNb = -1, int line = -1)  //3 coord
        {
            //calcul offset
            ncMove v = new ncMove(Mach.Definition);
            v.ToolNb = toolNb;
            // Tool compensation is the tool height plus the holder height, on Z: a tool of 50 with
            // a holder of 30 gives 80. An unknown or negative tool number leaves the compensation
            // at the new move's default.
            if (toolNb >= 0)
            {
                ncTool tool = ToolDb.Find(t => t.Nb == toolNb);
                if(tool != null)
                {
                    v.KinCompensation = new ncCoord(0, 0, tool.HeightComp);
                    if (tool.Holder != null)
                    {
                        v.KinCompensation.Z = v.KinCompensation.Z + tool.Holder.HeightComp;
                    }
                }
            }
            if (line >= 0)
            {
                // Links the synthetic move, through its guid, to the first move parsed from that
                // line; the selected move index itself is not changed.
                ncMove lineMove = Job.MoveList.Find(m => m.Line == line);
                if (lineMove != null)
                    v.MoveGuid = lineMove.MoveGuid;
            }


            CurrentP = new ncCoord(x, y, z);
            // The 3-axis form resets the rotary angles to zero.
            CurrentA = new ncCoord(0, 0, 0);

            // Progress 0 is passed to the view, and no SelectionChanged event is raised.
            View.SelectMove(v, CurrentP, CurrentA, 0, Mach.Kin);
        }
        /// <summary>
        /// Five-axis form: same steps as above, but rot1 and rot2 are kept in X and Y of CurrentA.
        /// </summary>
        public void SetPosition(double x, double y, double z, double rot1, double rot2, int toolNb = -1, int line = -1)  //5 coord
        {
            //calcul offset
            ncMove v = new ncMove(Mach.Definition);
            v.ToolNb = toolNb;
            if (toolNb >= 0)
            {
                ncTool tool = ToolDb.Find(t => t.Nb == toolNb);
                if (tool != null)
                {
                    v.KinCompensation = new ncCoord(0, 0, tool.HeightComp);
                    if (tool.Holder != null)
                    {
                        v.KinCompensation.Z = v.KinCompensation.Z + tool.Holder.HeightComp;
                    }
                }
            }
            if (line >= 0)
            {
                ncMove lineMove = Job.MoveList.Find(m => m.Line == line);
                if (lineMove != null)
                    v.MoveGuid = lineMove.MoveGuid;
            }

            CurrentP = new ncCoord(x, y, z);
            CurrentA = new ncCoord(rot1, rot2, 0);

            View.SelectMove(v, CurrentP, CurrentA, 0, Mach.Kin);
        }

        /// <summary>
        /// From EDIT, starts simulation at speedFactor. Each further call while simulating doubles
        /// the current speed and ignores the argument, giving 1, 2, 4, 8 for repeated calls.
        /// </summary>
        public void PlaySimulation(double speedFactor = 1.0)  //same speed factor modif
        {
            //check
            if (View == null)
                return;
            // Input mode blocks every simulation command.
            if (State == ViewState.INPUT)
                return;

            //perform
            if (State == ViewState.SIMULATION)
                SimulationSpeed = SimulationSpeed * 2.0;
            else
            {
                SimulationSpeed = speedFactor;
                State = ViewState.SIMULATION;
            }
        }
        public void PauseSimulation()
        {
            //check
            if (View == null)
                return;
            if (State == ViewState.INPUT)
                return;

            //perform
            State = ViewState.EDIT;
            // Returns to EDIT and freezes the tool where the simulation left it, by recomputing
            // the position at the view's current progress SelPos. SelectionChanged is not raised
            // here.
            if (View.SelId >= 0 && View.SelId < Job.MoveList.Count())
            {
                double pos = View.SelPos;
                CurrentP = new ncCoord(0, 0, 0);
                CurrentA = new ncCoord(0, 0, 0);
                ncFcts.GetPosFromProgress(Job.MoveList[View.SelId], ref pos, ref CurrentP, ref CurrentA);
                View.SelectMove(Job.MoveList[View.SelId], CurrentP, CurrentA, pos, Mach.Kin, true);
            }
        }
        public void StopSimulation()
        {
            //check
            if (View == null)
                return;
            if (State == ViewState.INPUT)
                return;

            //perform
            State = ViewState.EDIT;
            // Sends the tool to the machine home position with an empty move at progress 1, then
            // reports the cleared selection as -1, -1.
            CurrentP = Mach.Definition.HomePosXYZ.Clone();
            CurrentA = Mach.Definition.HomePosABC.Clone();
            View.SelectMove(new ncMove(Mach.Definition), CurrentP, CurrentA, 1, Mach.Kin);
            OnSelectionChanged(new SelectionChangedEventArgs(-1, -1));

        }
        //job tween
        public void Previous()
        {
            //check
            if (View == null)
                return;
            // EDIT is set before GotoId because GotoId ignores requests during simulation.
            // Stepping back from no selection (-1) asks for -2, which GotoId drops.
            if (State == ViewState.INPUT)
                return;

            //transition
            State = ViewState.EDIT;

            //perform
            GotoId(CurrentId - 1);
        }
        public void Next()
        {
            //check
            if (View == null)
                return;
            // Stepping forward from no selection (-1) goes to move 0. Past the last move GotoId
            // does nothing, although the simulation has already been left.
            if (State == ViewState.INPUT)
                return;

            //transition
            State = ViewState.EDIT;

            //perform
            GotoId(CurrentId + 1);
        }

        //measure manager
        public void StartMeasure()
        {
            //check
            if (View == null)
                return;
            if (State == ViewState.INPUT)
                return;

            //perform
            State = ViewState.EDIT;
            // Measurement starts in EDIT, which ends any running simulation; the result comes back
            // through the view's Measure event and then MeasureEvent.
            View.StartMeasure();
        }


        //load a new file
        public void LoadFile(string text)
        {
            //check
            if (View == null)
                return;

            //simulation transition
            if (State == ViewState.SIMULATION) {
                // A running simulation is stopped first, so the tool returns home in EDIT before
                // the moves are replaced.
                StopSimulation();
            }

            //clear
            View.Clear();

            //string supply
            text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

            //reset
            View.LoadKin(Mach.Kin);
            // The text above was normalized to CRLF: CRLF and lone CR first become LF, then every
            // LF becomes CRLF. So a, CR, b, LF, c ends as a CRLF b CRLF c.
            Job.Text = text;
            // Processes the whole program (-1, -1). The EndProcessing handler then reloads the
            // view, and EndLoading resets the selection to home.
            Job.ProcessAsync(Mach, true, -1, -1);
        }
        public void LoadFile(string text, int startLine, int endLine) // Fast mini-refresh
        {
            //check
            if (View == null)
                return;

            //simulation transition
            if (State == ViewState.SIMULATION) {
                StopSimulation();
            }

            //clear
            View.Clear();

            //string supply
            text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

            //parts
            int margin = 100;
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Count(); i++) {
                if (i < startLine - margin || i > endLine + margin)
                {
                    lines[i] = "";
                }
            }

            //reset
            View.LoadKin(Mach.Kin);
            Job.Text = string.Join("\r\n", lines);
            // The edited range is also passed to ProcessAsync, unlike the full load's -1, -1.
            Job.ProcessAsync(Mach, true, startLine, endLine);
        }

        //alternative from ncMove (macro wizard from Zero, other)
        public void LoadMoves(List<ncMove> moves)
        {
            // Takes ready-made moves instead of text: it clears Text, adopts the given list object
            // itself as the move list, and runs ProcessMoves. Start must have run first.
            View.LoadKin(Mach.Kin);
            Job.Text = "";
            Job.MoveList = moves;
            Job.ProcessMoves(Mach, true);
        }


        //kill current process
        public void KillFileProcessing()
        {
            // Only a job that is still parsing or computing is marked Killed. The ProcessKilled
            // handler from Start refreshes the tools and the view when the job raises that event.
            if (Job.State == ncJob.LoadState.Parsing || Job.State == ncJob.LoadState.Computing)
                Job.State = ncJob.LoadState.Killed;
        }

        //3d model supply
        public void LoadPart(string STLpath = "", Color? color = null, bool add = false)
        {
            // An empty path clears the part list, but only once started. A path to a missing file
            // returns with nothing changed. Otherwise the part is appended when add is true, or
            // replaces the whole list.
            if (STLpath == "")
            {
                if (View == null)
                    return;
                Job.PartList = new List<ncPart>();
            }
            else 
            {
                //is allowed to load
                if (!System.IO.File.Exists(STLpath))
                {
                    return;
                }

                if (add)
                {
                    if (color != null)
                    {
                        // The WPF color is converted by RGB only. Without a color the shared
                        // PartColor option is used, and every part is rendered solid.
                        Job.PartList.Add(new ncPart(STLpath, System.Drawing.Color.FromArgb(color.Value.R, color.Value.G, color.Value.B), ncPart.RenderStyle.SOLID));
                    }
                    else
                        Job.PartList.Add(new ncPart(STLpath, ViewOpts.PartColor, ncPart.RenderStyle.SOLID));
                }
                else
                {
                    if (color != null)
                        Job.PartList = new List<ncPart>() { new ncPart(STLpath, System.Drawing.Color.FromArgb(color.Value.R, color.Value.G, color.Value.B), ncPart.RenderStyle.SOLID) };
                    else
                        Job.PartList = new List<ncPart>() { new ncPart(STLpath, ViewOpts.PartColor, ncPart.RenderStyle.SOLID) };
                }
            }

            if (View == null)
                return;
            // Parts are sent to the view and the camera is recentered on them.
            View.LoadParts(Job.PartList);
            View.Recenter();
        }
        public void LoadPart(List<ncMesh> meshes)
        {
            // Meshes go straight to the view and are not kept in Job.PartList, which is emptied.
            Job.PartList.Clear();
            View.LoadParts(meshes);
            View.Recenter();
        }
        public void ClearParts()
        {

            // Empties both the job's list and the view's parts before recentering.
            Job.PartList.Clear();
            View.LoadParts(new List<ncPart>());
            View.Recenter();
        }

        //machine supply
        public void LoadMachine(string XMLpath = "")
        {
            // A missing path is ignored and the previous CustomMachineFile is kept. UpdateMachine
            // itself returns early before Start.
            if (System.IO.File.Exists(XMLpath))
            {
                CustomMachineFile = XMLpath;
                UpdateMachine();
            }
        }
        //tools and chucks supply
        public void LoadToolDB(string XMLpath = "")
        {
            // Missing files are ignored; an existing file becomes CustomToolDbFile and is read at
            // once.
            if (System.IO.File.Exists(XMLpath))
            {
                CustomToolDbFile = XMLpath;
                UpdateToolDB();
            }
        }


        //view travel (input file, simulation, edition)
        public void GotoLine(int line) //route
        {
            //check
            if (View == null)
                return;
            if (State == ViewState.SIMULATION)
                return;
            if (State == ViewState.INPUT)
                return;

            //perform
            int idx = Job.MoveList.FindIndex(x => x.Line == line);
            if (idx >= 0)
                GotoId(idx);
        }
        /// <summary>
        /// Selects move id and places the tool at progress 1 of that move. Out-of-range ids and the
        /// id already selected are ignored, so no duplicate SelectionChanged is raised.
        /// </summary>
        public void GotoId(int id)  //changer id (controle curseur avec fleches connectable)
        {
            //check
            if (View == null)
                return;
            if (State == ViewState.SIMULATION)
                return;
            if (State == ViewState.INPUT)
                return;

            //perform
            if (id < 0)
                return;
            if (id >= Job.MoveList.Count())
                return;
            if (View.SelId == id)
                return;
            CurrentP = new ncCoord(0, 0, 0);
            CurrentA = new ncCoord(0, 0, 0);
            double pos = 1;
            // GetPosFromProgress fills CurrentP and CurrentA from the move and receives pos by
            // ref; the resulting pos is then passed on to the view.
            ncFcts.GetPosFromProgress(Job.MoveList[id], ref pos, ref CurrentP, ref CurrentA);
            View.SelectMove(Job.MoveList[id], CurrentP, CurrentA, pos, Mach.Kin, true);
            OnSelectionChanged(new SelectionChangedEventArgs(id, Job.MoveList[id].Line));
        }
        public int GetLineFromId(int id)
        {
            if (id >= 0 && id < Job.MoveList.Count)
                return Job.MoveList[id].Line;
            return -1;
        }
        /// <summary>
        /// A line can yield several moves, so all matching indexes are returned in ascending order;
        /// the list is empty when none match.
        /// </summary>
        public List<int> GetIdsFromLines(int line)
        {
            List<int> ids = new List<int>();
            for(int i = 0; i < Job.MoveList.Count; i++)
            {
                if (Job.MoveList[i].Line == line)
                    ids.Add(i);
            }
            return ids;
        }

        //INIT CONTROLS
        private void IniCtrl()
        {
            // The viewport is sized and the job loaded only once the control is in the visual tree
            // with its real size.
            Loaded += (object s, RoutedEventArgs ea) =>
            {
                View.ViewPortLoad((int)ActualWidth, (int)ActualHeight);
                View.LoadJobAsync(Job, Mach.Kin);
            };
            SizeChanged += (object s, SizeChangedEventArgs ea) =>
            {
                View.ViewChangeSize((int)ActualWidth, (int)ActualHeight);
            };
            // Each time the GL control renders, the native view paints its frame.
            Render += (TimeSpan obj) =>
            {
                View.ViewPortPaint();
            };

            MouseDown += (object s, MouseButtonEventArgs ea) =>
            {
                // The press position is stored for any button, as the anchor for later pan or
                // rotate drags.
                DownMouseX = (int)ea.GetPosition(this).X;
                DownMouseY = (int)ea.GetPosition(this).Y;

                // A double click recenters instead of selecting. A single left click picks at the
                // pointer, and the view reports a picked move through MoveSelected.
                if (ea.ClickCount > 1)
                {
                    View.Recenter();
                }

                else
                {
                    // multiple mouse cases
                    if((ea.LeftButton == MouseButtonState.Pressed))
                    {
                        View.MouseSelect(DownMouseX, DownMouseY, true);
                    }
                }

            };

            MouseWheel += (object s, MouseWheelEventArgs ea) =>
            {
                // Zoom is centered on the pointer position, with the signed wheel Delta as the
                // step.
                View.WheelZoom((int)ea.GetPosition(this).X, (int)ea.GetPosition(this).Y, ea.Delta);
            };

            MouseMove += (object s, MouseEventArgs ea) =>
            {
                // A middle drag pans and a right drag rotates, each by the offset from the anchor;
                // middle wins when both buttons are held. With neither held, the view only
                // receives the pointer position.
                if (ea.MiddleButton == MouseButtonState.Pressed)
                {
                    View.MousePan(ref DownMouseX, ref DownMouseY, (int)ea.GetPosition(this).X - DownMouseX, (int)ea.GetPosition(this).Y - DownMouseY);
                }
                else if (ea.RightButton == MouseButtonState.Pressed)
                {
                    View.MouseRotate(ref DownMouseX, ref DownMouseY, (int)ea.GetPosition(this).X - DownMouseX, (int)ea.GetPosition(this).Y - DownMouseY);
                }
                else
                {
                    View.MouseMove((int)ea.GetPosition(this).X, (int)ea.GetPosition(this).Y);
                }
            };

            // Refresh drives the simulation clock. It does nothing outside SIMULATION or when the
            // program has no moves.
            View.Refresh += (s, ea) =>
            {
                if (State == ViewState.INPUT)
                    return;

                if (State == ViewState.SIMULATION)
                {
                    if (!Job.MoveList.Any())
                        return;

                    if (SimulationRefresh) return;
                    // The flag skips a tick that arrives while the previous one is still being
                    // handled, and it is cleared at the end of the tick.
                    SimulationRefresh = true;

                    int id = View.SelId;
                    double pos = View.SelPos;
                    // No selection means the simulation starts from the first move at progress 0.
                    if (id == -1)
                    {
                        id = 0;
                        pos = 0;
                    }

                    //vitesses normales (valeur programme)
                    double deltaTime = (SimulationSpeed * 60) / 1000 / ViewOpts.RefreshTime;
                    ncFcts.TimeIntervalIncrement(Job.MoveList, deltaTime, ref id, ref pos);
                    // An id of -1 from the increment means the end of the program: speed resets to
                    // 1, state returns to EDIT, and the tool goes home with the selection cleared.
                    if (id != -1)
                    {
                        CurrentP = new ncCoord(0, 0, 0);
                        CurrentA = new ncCoord(0, 0, 0);
                        ncFcts.GetPosFromProgress(Job.MoveList[id], ref pos, ref CurrentP, ref CurrentA);
                        View.SelectMove(Job.MoveList[id], CurrentP, CurrentA, pos, Mach.Kin);
                        OnSelectionChanged(new SelectionChangedEventArgs(id, Job.MoveList[id].Line));
                    }
                    else
                    {
                        SimulationSpeed = 1;
                        State = ViewState.EDIT;
                        CurrentP = Mach.Definition.HomePosXYZ.Clone();
                        CurrentA = Mach.Definition.HomePosABC.Clone();
                        View.SelectMove(new ncMove(Mach.Definition), CurrentP, CurrentA, 1, Mach.Kin);
                        OnSelectionChanged(new SelectionChangedEventArgs(-1, -1));
                    }

                    SimulationRefresh = false;
                }
            };

            // A pick in the view always leaves simulation and resets the speed. An id outside the
            // move list sends the tool home and clears the selection.
            View.MoveSelected += (s, ea) =>
            {
                if (State == ViewState.INPUT)
                    return;
                SimulationSpeed = 1;
                State = ViewState.EDIT;

                if (ea.id >= 0 && ea.id < JobMaxId)
                {
                    CurrentP = new ncCoord(0, 0, 0);
                    CurrentA = new ncCoord(0, 0, 0);
                    double pos = 1;
                    ncFcts.GetPosFromProgress(Job.MoveList[ea.id], ref pos, ref CurrentP, ref CurrentA);
                    View.SelectMove(Job.MoveList[ea.id], CurrentP, CurrentA, pos, Mach.Kin, true);
                    OnSelectionChanged(new SelectionChangedEventArgs(ea.id, Job.MoveList[ea.id].Line));
                }
                else
                {
                    CurrentP = Mach.Definition.HomePosXYZ.Clone();
                    CurrentA = Mach.Definition.HomePosABC.Clone();
                    View.SelectMove(new ncMove(Mach.Definition), CurrentP, CurrentA, 1, Mach.Kin);
                    OnSelectionChanged(new SelectionChangedEventArgs(-1, -1));
                }
            };

            View.Measure += (s, ea) =>
            {
                // Forwarded to MeasureEvent with the same six coordinates.
                MeasureEvent?.Invoke(this, new MeasureEventArgs(ea.X0, ea.Y0, ea.Z0, ea.X1, ea.Y1, ea.Z1));
            };

            // Raised by the view after a job load. Outside INPUT it raises FileLoaded, resets the
            // tool to home, clears the selection and recenters.
            View.EndLoading += (s, ea) =>
            {
                if (State == ViewState.INPUT)
                {
                    View.Recenter();
                }
                else
                {
                    FileLoaded?.Invoke(this, EventArgs.Empty);
                    CurrentP = Mach.Definition.HomePosXYZ.Clone();
                    CurrentA = Mach.Definition.HomePosABC.Clone();
                    View.SelectMove(new ncMove(Mach.Definition), CurrentP, CurrentA, 1, Mach.Kin);
                    OnSelectionChanged(new SelectionChangedEventArgs(-1, -1));
                    View.Recenter();
                }
            };
        }


        /// <summary>
        /// Leading letters of a variable name: VAR12 gives VAR. A name starting with a digit gives
        /// an empty prefix, which sorts first.
        /// </summary>
        internal static string GetNamePrefix(string name)
        {
            return new string(name.TakeWhile(char.IsLetter).ToArray());
        }
        /// <summary>
        /// Everything after the leading letters, parsed as an int: VAR12 gives 12. A name with no
        /// digits, or with a non-digit after them as in V1A, gives 0.
        /// </summary>
        internal static int GetNameNumber(string name)
        {
            var digits = new string(name.SkipWhile(char.IsLetter).ToArray());
            return int.TryParse(digits, out int result) ? result : 0;
        }
    }
}
