using System.Windows;

namespace DraveVio;

public partial class App : Application
{
}
