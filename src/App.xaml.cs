using System.Windows;

namespace TelvaVel.Launcher;

public partial class App : Application
{
}
