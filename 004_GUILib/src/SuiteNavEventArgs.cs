using System;

namespace GUILib
{
    /// <summary>
    /// Arguments of SuiteNavEvent; they carry no data.
    /// </summary>
    public class SuiteNavEventArgs : EventArgs
    {
    }
}
