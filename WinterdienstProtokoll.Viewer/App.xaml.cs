using System.Windows;

namespace WinterdienstProtokoll.Viewer;

public partial class App : Application
{
}
