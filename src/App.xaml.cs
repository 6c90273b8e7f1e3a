namespace ZalsaZa.Launcher;

public partial class App : System.Windows.Application
{
}
