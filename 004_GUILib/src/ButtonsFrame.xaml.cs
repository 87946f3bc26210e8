/*
 * Shows a device status snapshot as a row of indicator controls. UpdateButtons copies each
 * ATAStatus flag onto the IsEnabled of one named control, so a control is enabled exactly when its
 * flag is set. Nothing is kept between calls.
 */
using System.Windows;
using System.Windows.Controls;

using ATADevices;

namespace GUILib
{
    /// <summary>
    /// Interaction logic for ButtonsFrame.xaml
    /// </summary>
    public partial class ButtonsFrame : UserControl
    {
        public ButtonsFrame()
        {
            InitializeComponent();
        }

        public void UpdateButtons(ATAStatus status)
        {
            Busy.IsEnabled  =  status.busy ;
            Abrt.IsEnabled  =  status.erabrt ;
            Amnf.IsEnabled  =  status.eramnf ;
            Bbk.IsEnabled   =  status.erbbk ;
            Idnf.IsEnabled  =  status.eridnf ;
            Err.IsEnabled   =  status.error ;
            Tonf.IsEnabled  =  status.ert0nf ;
            Unc.IsEnabled   =  status.erunc ;

            // Second group of flags; Fault is driven by wrflt, just as Tonf above is driven by
            // ert0nf.
            Corr.IsEnabled  =  status.corr ;
            Dreq.IsEnabled  =  status.dreq ;
            Drsc.IsEnabled  =  status.drsc ;
            Fault.IsEnabled =  status.wrflt ;
            Drdy.IsEnabled  =  status.ready ;
            Indx.IsEnabled  =  status.index ;
        }
    }
}
