// Stand-in for the MouseKeyHook package (global mouse and keyboard hooks), which is not served here.
// Global input hooks belong to the Windows host, so this stand-in raises no events.
using System;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public interface IKeyboardMouseEvents : IDisposable
    {
        event EventHandler<MouseEventExtArgs> MouseDownExt;
        event KeyPressEventHandler KeyPress;
        event MouseEventHandler MouseMove;
    }

    public class MouseEventExtArgs : MouseEventArgs
    {
        public MouseEventExtArgs(MouseButtons button, int clicks, int x, int y, int delta, int timestamp)
            : base(button, clicks, x, y, delta)
        {
            Timestamp = timestamp;
        }

        public int Timestamp { get; private set; }
    }

    public static class Hook
    {
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new GlobalEventsStandIn();
        }

        private class GlobalEventsStandIn : IKeyboardMouseEvents
        {
            public event EventHandler<MouseEventExtArgs> MouseDownExt { add { } remove { } }
            public event KeyPressEventHandler KeyPress { add { } remove { } }
            public event MouseEventHandler MouseMove { add { } remove { } }

            public void Dispose()
            {
            }
        }
    }
}
