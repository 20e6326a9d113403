using Perspective.WebDeploy.Interfaces;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Perspective.WebDeploy.FileWrappers;

namespace Perspective.WebDeploy.Pages {
	/// <summary>
	/// Interaction logic for AzurePage.xaml
	/// </summary>
	public partial class AzurePage : Page, INotifyPropertyChanged, IWizardPage {
		private string headerTitle = string.Empty;
		private string message = string.Empty;
		private string profileLocation = string.Empty;

		/// <summary>
		/// The title shown above this wizard page
		/// </summary>
		public string HeaderTitle {
			get { return headerTitle; }
			set {
				headerTitle = value;
				NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// The message shown to the user on this particular wizard page
		/// </summary>
		public string Message {
			get { return message; }
			set {
				message = value;
				NotifyBindingOfChange();
			}
		}

		/// <summary>
		/// The full file name of the referenced .publishsettings file
		/// </summary>
		public string ProfileLocation {
			get { return this.profileLocation; }
			set {
				this.profileLocation = value;
				this.NotifyBindingOfChange();
			}
		}
		
		/// <summary>
		/// The azure profile that the publish settings file describes
		/// </summary>
		internal AzureProfileReader Profile = new AzureProfileReader();

		/// <summary>
		/// Initializes this page's controls and elements
		/// </summary>
		public AzurePage() {
			this.InitializeComponent();
			this.DataContext = this;

			// Prefills the profile when the program starts from a folder that already holds a
			// publish settings file.
			var installPackagesFolder = new PackageFolder(System.Environment.CurrentDirectory);

			string locatedPublishSettingsFile = installPackagesFolder.LocatePublishProfileInPackage();
			// An empty string means no profile was found, so the field keeps its empty default.
			if(locatedPublishSettingsFile != string.Empty) {
				this.ProfileLocation = locatedPublishSettingsFile;
			}
		}
		
		/// <summary>
		/// Opens a dialog that allows the user to find their
		/// azure publish profile (.publishsettings)
		/// </summary>
		private void LocateButton_Click(object sender, RoutedEventArgs e) {
			using(var locateAzureProfile = new OpenFileDialog()) {
				locateAzureProfile.DefaultExt = "publishsettings";
				locateAzureProfile.CheckFileExists = true;
				locateAzureProfile.CheckPathExists = true;
				locateAzureProfile.Title = "Find your azure publish profile";
				locateAzureProfile.Filter = "Publish profiles (*.publishsettings)|*.publishsettings";

				// Any result other than OK leaves the previously chosen profile in place.
				var resultFromUser = locateAzureProfile.ShowDialog();
				if(resultFromUser == DialogResult.OK) {
					this.ProfileLocation = locateAzureProfile.FileName;
				}
			}
		}
		/// <summary>
		/// Checks if a profile has been chosen
		/// </summary>
		/// <returns>An empty string or an error message</returns>
		public string GetFormValidationMessage() {
			string errorMessage = string.Empty;

			// Only checks that a path is set. The profile's contents are not read here.
			if(profileLocation == string.Empty) {
				errorMessage = "You must select an azure publish profile to continue.";
			}

			return errorMessage;
		}
		
		#region "INotifyPropertyChangedImplementation"
		/// <summary>
		/// The event fired when a bound property value has changed
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Announces to any bound controls that the attributes have been changed
		/// </summary>
		public void NotifyBindingOfChange([CallerMemberName] string changedPropertiesName = "") {
			var changedEventArgs = new PropertyChangedEventArgs(changedPropertiesName);
			PropertyChanged?.Invoke(this, changedEventArgs);
		}
		#endregion
	}
}
