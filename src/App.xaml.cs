using System.Windows;

namespace MLoaderNF
{
    public partial class App : Application
    {
    }
}
