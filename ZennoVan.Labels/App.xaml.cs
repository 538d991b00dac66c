using System.Windows;

namespace ZennoVan.Labels;

public partial class App : Application
{
}
