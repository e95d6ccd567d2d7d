/*
 * Plain settings the viewer reads: which layers to hide, the refresh rate, the compass size, the
 * starting camera view and roll, and the colours for background, rapids, selection, axes, feeds
 * and parts.
 */
using System.Drawing;

namespace BeldeNia
{
    //global display options
    public class ncViewOptions
    {
        //same names and order as GarnoRen.ncView.CamView
        public enum CameraView
        {
            /// <summary>
            /// The members take the implicit values 0 to 10 in this order, so XY is 0 and COMPASS
            /// is 10. A cast by number between this enum and the one it mirrors holds only while
            /// both keep the same order.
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

        public enum CameraRoll
        {
            R0,
            R90,
            R180,
            R270
        }

        public bool BufferCheck;
        //frames a second
        public double RefreshTime = 30;
        public double CompassSize = 0.75;
        /// <summary>
        /// Every Hide flag starts false, so nothing is hidden until a flag is set.
        /// </summary>
        public bool HideTools;
        public bool HideRef;
        public bool HideAxis;
        public bool HideRapids;
        public bool HideKin;
        public bool HideParts;
        public bool HideStock;
        public CameraView DefaultView = CameraView.ISO1;
        public CameraRoll DefaultRoll = CameraRoll.R0;
        public Color BackGroundColorBot = Color.White;
        public Color BackGroundColorTop = Color.LightSteelBlue;
        public Color RapidColor = Color.Red;
        public Color SelColor = Color.Yellow;
        public Color XAxisColor = Color.Red;
        public Color YAxisColor = Color.Green;
        public Color ZAxisColor = Color.Blue;
        /// <summary>
        /// There are ten feed colours, numbered 0 to 9, each with its own default.
        /// </summary>
        public Color FeedColor0 = Color.Blue;
        public Color FeedColor1 = Color.Green;
        public Color FeedColor2 = Color.DarkCyan;
        public Color FeedColor3 = Color.Purple;
        public Color FeedColor4 = Color.Brown;
        public Color FeedColor5 = Color.Olive;
        public Color FeedColor6 = Color.Navy;
        public Color FeedColor7 = Color.Teal;
        public Color FeedColor8 = Color.Maroon;
        public Color FeedColor9 = Color.DarkOrange;
        public Color PartColor = Color.Silver;
    }
}
