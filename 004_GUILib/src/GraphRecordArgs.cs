/*
 * Immutable event payload carrying a Windows Forms mouse button together with an LBA and a timeout
 * in milliseconds, all fixed in the constructor and exposed read-only.
 */
using System;
using System.Windows.Forms;

namespace GUILib
{
    public class GraphRecordArgs : EventArgs
    {
        private long lba;
        private int timeout_ms;
        private MouseButtons mouseButtons;

        public GraphRecordArgs(MouseButtons mb,long Lba,int TimeoutMs)
        {
            mouseButtons = mb;
            lba = Lba;
            timeout_ms = TimeoutMs;
        }

        public long Lba { get { return lba; } }
        public int TimeoutMs { get { return timeout_ms; } }
        public MouseButtons MouseButtons { get { return mouseButtons; } }
    }
}
