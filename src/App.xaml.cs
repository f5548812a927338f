using System.Windows;

namespace CheckExtractor
{
    public partial class App : Application
    {
    }
}
