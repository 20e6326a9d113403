using Perspective.WebDeploy.Interfaces;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Perspective.WebDeploy.Pages {
	/// <summary>
	/// Interaction logic for WelcomePage.xaml
	/// </summary>
	public partial class WelcomePage : Page, INotifyPropertyChanged, IWizardPage {
		private string headerTitle = string.Empty;
		private string message = string.Empty;

		/// <summary>
		/// The title of the wizard page.
		/// </summary>
		public string HeaderTitle {
			get { return headerTitle; }
			set {
				headerTitle = value;
				NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// A message to show to the user.
		/// </summary>
		public string Message {
			get { return message; }
			set {
				message = value;
				NotifyBindingOfChange();
			}
		}

		/// <summary>
		/// Initializes this page's controls and elements
		/// </summary>
		public WelcomePage() {
			InitializeComponent();

			// Bindings resolve against this page, and later changes to HeaderTitle or Message
			// reach the view through PropertyChanged.
			this.DataContext = this;
		}
		/// <summary>
		/// This welcome page does not require any validation
		/// </summary>
		/// <returns>An empty string</returns>
		public string GetFormValidationMessage() {
			// An empty string means no validation error. This page has no fields, so the result
			// never changes.
			return string.Empty;
		}
		/// <summary>
		/// Announces to any bound controls that the attributes have been changed
		/// </summary>
		public void NotifyBindingOfChange([CallerMemberName] string changedPropertiesName = "") {
			// CallerMemberName supplies the calling property's name, so setters call this without
			// arguments.
			var changedEventArgs = new PropertyChangedEventArgs(changedPropertiesName);
			PropertyChanged?.Invoke(this, changedEventArgs);
		}
		#region "INotifyPropertyChangedImplementation"
		/// <summary>
		/// The event fired when a bound property value has changed
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion
	}
}
