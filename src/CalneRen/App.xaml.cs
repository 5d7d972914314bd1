using System.Windows;

namespace CalneRen;

public partial class App : Application
{
}
