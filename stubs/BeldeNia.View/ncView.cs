// Stand-in for the OpenGL renderer BeldeNia.View.ncView and for the maker's licence check inside
// it. The maker's signature check is not in these sources, so no key can be verified and the
// constructor refuses every key. Past it, it keeps only what GarnoRen.ncView reads (selection,
// loading and refresh events); the drawing, camera and picking members draw and pick nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace BeldeNia.View
{
    public class ncView
    {
        public class MoveSelectedEventArgs : EventArgs
        {
            public int id;
        }

        public class MeasureEventArgs : EventArgs
        {
            public double X0;
            public double Y0;
            public double Z0;
            public double X1;
            public double Y1;
            public double Z1;
        }

        public event EventHandler Refresh;
        public event EventHandler EndLoading;
        //raised by picking and measuring, which this stand-in does not do
#pragma warning disable CS0067
        public event EventHandler<MoveSelectedEventArgs> MoveSelected;
        public event EventHandler<MeasureEventArgs> Measure;
#pragma warning restore CS0067

        //selected move (index in the loaded job) and the fraction of it
        public int SelId = -1;
        public double SelPos;

        private ncViewOptions Opts;
        private ncJob Job;
        private readonly SynchronizationContext Context;
        private readonly Timer RefreshTimer;

        public ncView(ncViewOptions opts, string key)
        {
            if (!Verify(key))
                throw new LicenseException(typeof(ncView), this, "The licence key could not be verified.");
            Opts = opts;
            Context = SynchronizationContext.Current ?? new SynchronizationContext();
            RefreshTimer = new Timer(s => Refresh?.Invoke(this, EventArgs.Empty), null, 0, (int)(1000 / opts.RefreshTime));
        }

        //the signature check is not in these sources
        private static bool Verify(string key)
        {
            return false;
        }

        public void SelectMove(ncMove move, ncCoord p, ncCoord a, double pos, ncKin kin, bool edit = false)
        {
            SelId = Job == null ? -1 : Job.MoveList.FindIndex(m => m.MoveGuid == move.MoveGuid);
            SelPos = pos;
        }

        public void LoadJobAsync(ncJob job, ncKin kin)
        {
            Job = job;
            Context.Post(s => EndLoading?.Invoke(this, EventArgs.Empty), null);
        }

        public void UpdateViewOpts(ncViewOptions opts)
        {
            Opts = opts;
            RefreshTimer.Change(0, (int)(1000 / opts.RefreshTime));
        }

        public void IniGraphicContext(IntPtr hWnd) { }
        public void ViewPortLoad(int width, int height) { }
        public void ViewChangeSize(int width, int height) { }
        public void ViewPortPaint() { }
        public void MouseSelect(int x, int y, bool select) { }
        public void WheelZoom(int x, int y, int delta) { }
        public void MousePan(ref int x0, ref int y0, int dx, int dy) { }
        public void MouseRotate(ref int x0, ref int y0, int dx, int dy) { }
        public void MouseMove(int x, int y) { }
        public void Recenter() { }
        public void StartMeasure() { }
        public void LoadKin(ncKin kin) { }
        public void LoadParts(List<ncPart> parts) { }
        public void LoadParts(List<ncMesh> meshes) { }
        public void Clear() { }
    }
}
