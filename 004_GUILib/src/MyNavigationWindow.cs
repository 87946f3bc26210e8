/*
 * Navigation window that holds shared application state as dependency properties and declares its
 * window-level routed commands. It is its own DataContext, so bindings inside it read and write
 * CurrentDevice, CurrentPort, CaseNumber and the mode flags directly. CurrentDevice, CurrentPort
 * and CaseNumber are registered as attached properties with static Get and Set accessors, so they
 * can also be set on other elements. Each also has an instance wrapper for the window's own value.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace GUILib
{
    public class MyNavigationWindow : NavigationWindow
    {
        static MyNavigationWindow()
        {
            // Points the default style lookup at this type, so the window's look comes from a
            // style keyed to MyNavigationWindow instead of the NavigationWindow one.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MyNavigationWindow), new FrameworkPropertyMetadata(typeof(MyNavigationWindow)));
        }

        /// <summary>
        /// These commands are only declared and nothing here handles them. A command does nothing
        /// until a CommandBinding for it is within reach of the element that raises it.
        /// </summary>
        public static readonly RoutedCommand ResetCommand = new RoutedCommand();
        public static readonly RoutedCommand ReIdentifyCommand = new RoutedCommand();
        public static readonly RoutedCommand SpinDownCommand = new RoutedCommand();
        public static readonly RoutedCommand ChangeDriveCommand = new RoutedCommand();
        public static readonly RoutedCommand SelectAnotherDriveCommand = new RoutedCommand();
        public static readonly RoutedCommand ChangeDiskSenseUnitCommand = new RoutedCommand();
        public static readonly RoutedCommand CurrentWndCommand = new RoutedCommand();
        public static readonly RoutedCommand TerminalWndCommand = new RoutedCommand();
        public static readonly RoutedCommand IDERegistersCommand = new RoutedCommand();
        public static readonly RoutedCommand DiskSenseControlsCommand = new RoutedCommand();
        public static readonly RoutedCommand OnlineManualCommand = new RoutedCommand();
        public static readonly RoutedCommand SendFeedbackCommand = new RoutedCommand();
        public static readonly RoutedCommand AboutCommand = new RoutedCommand();
        public static readonly RoutedCommand TorvirixForumsCommand = new RoutedCommand();

        // CurrentDevice
        public static readonly DependencyProperty CurrentDeviceProperty = DependencyProperty.RegisterAttached(
            "CurrentDevice",
            typeof(string),
            typeof(MyNavigationWindow),
            new PropertyMetadata());

        /// <summary>
        /// Stores the value on the given element, not on the window, so reading it from a different
        /// element will not see it.
        /// </summary>
        public static void SetCurrentDevice(DependencyObject element, string value)
        {
            element.SetValue(CurrentDeviceProperty, value);
        }

        public static string GetCurrentDevice(DependencyObject element)
        {
            return (string)element.GetValue(CurrentDeviceProperty);
        }

        // CurrentPort
        public static readonly DependencyProperty CurrentPortProperty = DependencyProperty.RegisterAttached(
            "CurrentPort",
            typeof(string),
            typeof(MyNavigationWindow),
            new PropertyMetadata());

        public static void SetCurrentPort(DependencyObject element, string value)
        {
            element.SetValue(CurrentPortProperty, value);
        }

        public static string GetCurrentPort(DependencyObject element)
        {
            return (string)element.GetValue(CurrentPortProperty);
        }

        /// <summary>
        /// Instance wrapper over the same CurrentDeviceProperty that the static accessors use; the
        /// registered name is CurrentDevice, not CurrentDeviceString. The metadata has no default,
        /// so it reads null until set.
        /// </summary>
        public string CurrentDeviceString
        {
            get { return (string)GetValue(CurrentDeviceProperty); }
            set { SetValue(CurrentDeviceProperty, value);}
        }
        public string CurrentPortString
        {
            get { return (string)GetValue(CurrentPortProperty); }
            set { SetValue(CurrentPortProperty, value); }
        }

        //CaseNumber
        public static readonly DependencyProperty CaseNumberProperty = DependencyProperty.RegisterAttached(
            "CaseNumber",
            typeof(string),
            typeof(MyNavigationWindow),
            new PropertyMetadata());

        public static void SetCaseNumber(DependencyObject element, string value)
        {
            element.SetValue(CaseNumberProperty, value);
        }

        public static string GetCaseNumber(DependencyObject element)
        {
            return (string)element.GetValue(CaseNumberProperty);
        }

        /// <summary>
        /// Unlike the device and port wrappers, this one has the same name as the registered
        /// property.
        /// </summary>
        public string CaseNumber
        {
            get { return (string)GetValue(CaseNumberProperty); }
            set { SetValue(CaseNumberProperty, value); }
        }

        // Show Current Mode
        public static readonly DependencyProperty IsWndCurrentVisibleProperty = DependencyProperty.RegisterAttached(
            "IsWndCurrentVisible",
            typeof(bool),
            typeof(MyNavigationWindow),
            new PropertyMetadata());

        /// <summary>
        /// The visibility flags have no static accessors, only these instance wrappers. With no
        /// metadata default, each reads false until set.
        /// </summary>
        public bool IsWndCurrentVisible
        {
            get { return (bool)GetValue(IsWndCurrentVisibleProperty); }
            set { SetValue(IsWndCurrentVisibleProperty, value); }
        }

        // Show Terminal Mode
        public static readonly DependencyProperty IsWndTerminalVisibleProperty = DependencyProperty.RegisterAttached(
            "IsWndTerminalVisible",
            typeof(bool),
            typeof(MyNavigationWindow),
            new PropertyMetadata());

        public bool IsWndTerminalVisible
        {
            get { return (bool)GetValue(IsWndTerminalVisibleProperty); }
            set { SetValue(IsWndTerminalVisibleProperty, value); }
        }

        // Visibility For Current Mode
        public static readonly DependencyProperty VisibilityForCurrentModeProperty = DependencyProperty.RegisterAttached(
            "VisibilityForCurrentMode",
            typeof(Visibility),
            typeof(MyNavigationWindow),
            new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Unlike the flags, this one defaults to Visibility.Visible.
        /// </summary>
        public Visibility VisibilityForCurrentMode
        {
            get { return (Visibility)GetValue(VisibilityForCurrentModeProperty); }
            set { SetValue(VisibilityForCurrentModeProperty, value); }
        }

        public MyNavigationWindow()
        {
            // Bindings in the window that have no source of their own resolve against these
            // properties; content that sets its own DataContext does not.
            DataContext = this;
        }
    }
}
