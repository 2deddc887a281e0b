using System.Windows;

namespace DrabeRio;

public partial class App : Application
{
}
