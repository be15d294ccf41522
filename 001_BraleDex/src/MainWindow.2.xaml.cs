using Microsoft.UI.Xaml;

namespace BraleDex
{
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Content is drawn into the title bar area, so the custom TitleBar is registered as
            // the drag region.
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);

            this.AppWindow.SetIcon("Assets/AppIcon.ico");

            RootFrame.Navigate(typeof(MainPage));
        }
    }
}
