/*
 * Immutable event payload carrying a width and height, set once in the constructor and read
 * through properties.
 */
using System;

namespace GUILib
{
    public class ResizeEventArgs : EventArgs
    {
        private int width,height;

        public ResizeEventArgs(int Width, int Height)
        {
            width = Width;
            height = Height;
        }

        public int Width { get { return width; } }
        public int Height { get { return height; } }

    }
}
