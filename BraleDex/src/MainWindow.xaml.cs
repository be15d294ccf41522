/*
 * Builds the main window with content in the title bar, AppTitleBar as drag region, an icon, and
 * MainPage.
 */
using Microsoft.UI.Xaml;

namespace BraleDex
{
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);
            AppWindow.SetIcon("Assets/AppIcon.ico");
            RootFrame.Navigate(typeof(MainPage));
        }
    }
}
