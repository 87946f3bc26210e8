/*
 * Holds shared RoutedCommand instances for case handling, which menus and buttons can reference by
 * static field. The class only creates them and binds no handlers, so running one needs a
 * CommandBinding from whoever uses it.
 */
using System.Windows.Input;

namespace GUILib
{
    public class CaseCommands
    {
        public static RoutedCommand AssignCaseNumberCommand = new RoutedCommand();
        public static RoutedCommand NewCaseCommand = new RoutedCommand();
        public static RoutedCommand NewCaseForCurrentDeviceCommand = new RoutedCommand();
        public static RoutedCommand OpenCaseCommand = new RoutedCommand();
        public static RoutedCommand MergeWithCaseCommand = new RoutedCommand();
        public static RoutedCommand CloseCaseCommand = new RoutedCommand();
        public static RoutedCommand OpenContainingFolder = new RoutedCommand();
        public static RoutedCommand SetupRepositoriesCommand = new RoutedCommand();
    }
}
