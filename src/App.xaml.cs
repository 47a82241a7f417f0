using System.Windows;

namespace PelsaRia;

public partial class App : Application
{
}
