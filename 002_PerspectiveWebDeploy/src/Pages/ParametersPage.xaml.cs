using Perspective.WebDeploy.Params;
using Perspective.WebDeploy.FileWrappers;
using Perspective.WebDeploy.NetworkContexts;
using Perspective.WebDeploy.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Perspective.WebDeploy.Pages {
	/// <summary>
	/// Interaction logic for ParametersPage.xaml
	/// </summary>
	public partial class ParametersPage : Page, INotifyPropertyChanged, IWizardPage {
		private string headerTitle = string.Empty;
		private string message = string.Empty;
		private IisContext iisContext = new IisContext();
		private AzureContext azureContext = new AzureContext();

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
		/// A collection of parameters that will be set in the web.config
		/// </summary>
		public ObservableCollection<WorkingParameter> WorkingParameters { get; set; }

		/// <summary>
		/// Initializes the page with empty parameters
		/// </summary>
		public ParametersPage() {
			// The collection is created before InitializeComponent and the DataContext assignment,
			// so the ItemsControl binds to this instance. The property raises no change
			// notification, so replacing the collection later would not reach the view.
			this.WorkingParameters = new ObservableCollection<WorkingParameter>();
			this.InitializeComponent();
			this.DataContext = this;
		}
		/// <summary>
		/// Fills the working parameter list with names and values
		/// </summary>
		/// <param name="packagesPath">Path to the extracted package on disk</param>
		/// <param name="iisSiteName">The name of the IIS website being deployed to</param>
		internal void FillParamsPageUsingIis(string packagesPath, string iisSiteName) {
			// Cleared first so that filling the page again does not append a second copy of every
			// parameter.
			this.WorkingParameters.Clear();
			
			var setup = new ParamsSetup(packagesPath, iisSiteName);
			List<WorkingParameter> foundParams = setup.GetParams();
			// Existing values are applied before any item reaches the bound collection, so the
			// page shows them from the start.
			iisContext.SetExistingParamValues(iisSiteName, foundParams);
			foundParams.ForEach(x => WorkingParameters.Add(x));
		}
		/// <summary>
		/// Fills the working parameter list with names and values
		/// </summary>
		/// <param name="packagesPath">Path to the extracted package on disk</param>
		/// <param name="azureProfile">The azure profile describing the destination site</param>
		internal void FillParamsPageUsingAzure(string packagesPath, AzureProfileReader azureProfile) {
			this.WorkingParameters.Clear();

			var setup = new ParamsSetup(packagesPath, azureProfile.SiteName);
			List<WorkingParameter> foundParams = setup.GetParams();
			// The list is passed by ref, so the context may replace it. foundParams is read only
			// after this call.
			azureContext.SetExistingParamValues(azureProfile.SiteName, azureProfile, ref foundParams);
			foundParams.ForEach(x => WorkingParameters.Add(x));
		}
		/// <summary>
		/// Announces to any bound controls that the attributes have been changed
		/// </summary>
		public void NotifyBindingOfChange([CallerMemberName] string changedPropertiesName = "") {
			var changedEventArgs = new PropertyChangedEventArgs(changedPropertiesName);
			PropertyChanged?.Invoke(this, changedEventArgs);
		}
		/// <summary>
		/// Checks if every parameter has been given a value
		/// </summary>
		/// <returns>
		/// A message naming the first parameter that is still empty
		/// </returns>
		public string GetFormValidationMessage() {
			// Expects every Value to be non-null. A value of only spaces counts as filled.
			WorkingParameter firstAvailableEmptyParam = this.WorkingParameters.FirstOrDefault(x => x.Value.Length == 0);

			if(firstAvailableEmptyParam == null) {
				return string.Empty;
			}
			else {
				// Only the first empty parameter is named, even when several are empty.
				return firstAvailableEmptyParam.Name + " is a required field";
			}
		}

		#region "INotifyPropertyChanged"
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion
	}
}
