using System.Windows;

namespace Perspective.WebDeploy {
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application {
		/// <summary>
		/// Opens the wizard's main window; closing it ends the program.
		/// </summary>
		protected override void OnStartup(StartupEventArgs e) {
			base.OnStartup(e);
			new MainWindow().Show();
		}
	}
}
