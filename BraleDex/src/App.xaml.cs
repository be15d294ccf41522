using Microsoft.UI.Xaml;

namespace BraleDex
{
    public partial class App : Application
    {
        // MainPage reads it for the window handle of its pickers and keyboard hooks.
        public static Window? MainWindowInstance { get; private set; }

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            MainWindowInstance = new MainWindow();
            MainWindowInstance.Activate();
        }
    }
}
