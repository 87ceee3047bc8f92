// Stand-in for the XAML compiler's output for Vites.App/src/App.xaml, compiled only off Windows,
// where the XAML compiler cannot run. On Windows the real generated code is used instead.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Vites.App;

public partial class App
{
    public void InitializeComponent() =>
        Resources = new ResourceDictionary { MergedDictionaries = { new XamlControlsResources() } };
}
