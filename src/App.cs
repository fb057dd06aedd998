using System.Windows;

namespace FiniteMail;

public partial class App : Application
{
}
