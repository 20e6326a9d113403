using Perspective.WebDeploy.FileWrappers;
using Perspective.WebDeploy.Interfaces;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Perspective.WebDeploy.Pages {
	/// <summary>
	/// Interaction logic for LocationPage.xaml
	/// </summary>
	public partial class LocationPage : Page, INotifyPropertyChanged, IWizardPage {
		private string headerTitle = string.Empty;
		private string message = string.Empty;
		private string packageLocationsField = string.Empty;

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
		/// The file path to the install package
		/// </summary>
		public string PackageLocation {
			get { return this.packageLocationsField; }
			set {
				this.packageLocationsField = value;
				this.NotifyBindingOfChange();
			}
		}

		/// <summary>
		/// Assigns a default value to the chosen package location if the 
		/// current directory is a package folder.
		/// </summary>
		public LocationPage() {
			this.InitializeComponent();
			this.DataContext = this;

			// Prefills the path when the program starts from a folder holding a package zip. The
			// user can still replace it through Browse.
			this.SetWithRootAddressIfContainsZip();
		}

		/// <summary>
		/// Checks if the working directory contains a zip file and assigns
		/// the path to the PackageLocation property if it finds one.
		/// </summary>
		private void SetWithRootAddressIfContainsZip() {
			var installPackagesFolder = new PackageFolder(Directory.GetCurrentDirectory());
			string zipFilePath = installPackagesFolder.LocateSourceZipInPackage();

			// LocateSourceZipInPackage reports "nothing found" as an empty string, not null. In
			// that case the field keeps its empty default, and validation still asks for a path.
			if(zipFilePath != string.Empty) {
				this.PackageLocation = zipFilePath;
			}
		}

		/// <summary>
		/// Shows a dialog to the user allowing them to state where the install
		/// package (zip) is located.
		/// </summary>
		private void LocateButton_Click(object sender, RoutedEventArgs e) {
			using(var locateInstallPackage = new OpenFileDialog()) {
				locateInstallPackage.DefaultExt = "publishsettings";
				// The dialog only sets CheckFileExists for a file picked through Browse. A path
				// prefilled from the working directory is not checked here.
				locateInstallPackage.CheckFileExists = true;
				locateInstallPackage.CheckPathExists = true;
				locateInstallPackage.Title = "Locate website's package";
				locateInstallPackage.Filter = "archive file (*.zip)|*.zip";

				// ShowDialog blocks until the dialog closes. Any result other than OK leaves the
				// previous path as it was.
				var resultFromUser = locateInstallPackage.ShowDialog();
				if(resultFromUser == DialogResult.OK) {
					this.PackageLocation = locateInstallPackage.FileName;
				}
			}
		}

		/// <summary>
		/// Checks if the location field has been filled
		/// </summary>
		/// <returns>
		/// A message when there is a problem with the selected package
		/// </returns>
		public string GetFormValidationMessage() {
			string errorMessage = string.Empty;

			// Only an empty path counts as missing.
			if(this.PackageLocation == string.Empty) {
				errorMessage = "Please specify the path to the install package to continue.";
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
			// CallerMemberName supplies the calling property's name, so setters call this without
			// arguments.
			var changedEventArgs = new PropertyChangedEventArgs(changedPropertiesName);
			PropertyChanged?.Invoke(this, changedEventArgs);
		}
		#endregion
	}
}
