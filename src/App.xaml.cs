/*
 * Captures the command-line arguments at application startup into a static field readable
 * anywhere.
 */
namespace Pelrinor {

    public partial class App : System.Windows.Application {
        public static string[] args ;

        private void app_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            args = e.Args;
        }
    }
}
