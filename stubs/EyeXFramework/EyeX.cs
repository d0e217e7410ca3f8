// Stand-in for the Tobii EyeX SDK (EyeXFramework, EyeXFramework.Forms): the eye tracker is a device
// that cannot run here. Only what Interfaz_v1 calls. The mouse pointer stands in for the gaze point:
// once the host is started, a behaviour's handler gets HasGaze true when the pointer has stayed over
// its control for DelayMilliseconds, and false when the pointer then leaves it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace EyeXFramework
{
    public class GazeAwareEventArgs : EventArgs
    {
        public GazeAwareEventArgs(bool hasGaze)
        {
            HasGaze = hasGaze;
        }

        public bool HasGaze { get; private set; }
    }
}

namespace EyeXFramework.Forms
{
    public class GazeAwareBehavior
    {
        private readonly EventHandler<GazeAwareEventArgs> handler;

        internal DateTime? PointerSince;
        internal bool HasGaze;

        public GazeAwareBehavior(EventHandler<GazeAwareEventArgs> handler)
        {
            this.handler = handler;
        }

        public int DelayMilliseconds { get; set; }

        internal void Raise(Control control, bool hasGaze)
        {
            HasGaze = hasGaze;
            handler(control, new GazeAwareEventArgs(hasGaze));
        }
    }

    public class BehaviorMap : Component
    {
        internal readonly Dictionary<Control, GazeAwareBehavior> Interactors = new Dictionary<Control, GazeAwareBehavior>();

        public BehaviorMap(IContainer container)
        {
            container.Add(this);
        }

        public void Add(Control control, GazeAwareBehavior behavior)
        {
            Interactors[control] = behavior;
        }

        public void RemoveInteractor(Control control)
        {
            Interactors.Remove(control);
        }
    }

    public class FormsEyeXHost : IDisposable
    {
        private readonly List<BehaviorMap> maps = new List<BehaviorMap>();
        private Timer gaze_timer;

        public void Connect(BehaviorMap map)
        {
            maps.Add(map);
        }

        public void Start()
        {
            gaze_timer = new Timer();
            gaze_timer.Interval = 50;
            gaze_timer.Tick += new EventHandler(Track_gaze);
            gaze_timer.Start();
        }

        public void Dispose()
        {
            if (gaze_timer != null)
            {
                gaze_timer.Dispose();
                gaze_timer = null;
            }
        }

        // Sigue el puntero como punto de mirada, en el hilo de la interfaz.
        private void Track_gaze(object sender, EventArgs e)
        {
            System.Drawing.Point gaze = Control.MousePosition;
            DateTime now = DateTime.Now;

            foreach (BehaviorMap map in maps)
            {
                foreach (Control control in new List<Control>(map.Interactors.Keys))
                {
                    GazeAwareBehavior behavior;
                    if (!map.Interactors.TryGetValue(control, out behavior) || control.IsDisposed)
                        continue;

                    bool over = control.Visible && control.RectangleToScreen(control.ClientRectangle).Contains(gaze);

                    if (!over)
                    {
                        behavior.PointerSince = null;
                        if (behavior.HasGaze)
                            behavior.Raise(control, false);
                    }
                    else if (behavior.PointerSince == null)
                        behavior.PointerSince = now;
                    else if (!behavior.HasGaze && (now - behavior.PointerSince.Value).TotalMilliseconds >= behavior.DelayMilliseconds)
                        behavior.Raise(control, true);
                }
            }
        }
    }
}
