using System.Windows;

// The default styles of MyNavigationWindow and ToolPanel are in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
