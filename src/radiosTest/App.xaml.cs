using System.Windows;

namespace radiosTeszt
{
    public partial class App : Application
    {
    }
}
