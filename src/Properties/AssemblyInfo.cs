using System.Windows;

// The default styles of the custom controls are in Themes/Generic.xaml of this assembly. Compiled
// where WPF runs: Mono has no PresentationFramework, and an assembly attribute whose type it can't
// load makes every ResourceManager of this assembly fail there.
#if WINDOWS
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
#endif
