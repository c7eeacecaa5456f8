using System.Windows;

namespace Cyvitec.Windows;

public partial class App : Application
{
}
