// Stand-in for OpenTK's GLWpfControl package, which NuGet does not serve here: a WPF element that
// raises Render once a frame. It hosts no OpenGL context.
using System;
using System.Windows;
using System.Windows.Media;

namespace OpenTK.Wpf
{
    public class GLWpfControlSettings
    {
    }

    public class GLWpfControl : FrameworkElement
    {
        //time since the previous frame
        public event Action<TimeSpan> Render;

        private TimeSpan LastFrame;

        public void Start(GLWpfControlSettings settings)
        {
            CompositionTarget.Rendering += (s, e) =>
            {
                TimeSpan now = ((RenderingEventArgs)e).RenderingTime;
                Render?.Invoke(now - LastFrame);
                LastFrame = now;
            };
        }
    }
}
