using System.Windows;

namespace DraveTec;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{

}
