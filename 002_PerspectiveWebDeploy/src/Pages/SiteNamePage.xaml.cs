using Perspective.WebDeploy.NetworkContexts;
using Perspective.WebDeploy.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Perspective.WebDeploy.Pages {
	/// <summary>
	/// Interaction logic for SiteNamePage.xaml
	/// </summary>
	public partial class SiteNamePage : Page, INotifyPropertyChanged, IWizardPage {
		private string headerTitle = string.Empty;
		private string message = string.Empty;
		private ObservableCollection<string> sitesField = new ObservableCollection<string>();
		private IisContext iisContext = new IisContext();

		/// <summary>
		/// The title of the wizard page
		/// </summary>
		public string HeaderTitle {
			get { return headerTitle; }
			set {
				headerTitle = value;
				NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// A message to show to the user
		/// </summary>
		public string Message {
			get { return message; }
			set {
				message = value;
				NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// The current selected website. Shows what the user chose
		/// when going to the next page.
		/// </summary>
		internal string ChosenSite { get; private set; } = string.Empty;
		/// <summary>
		/// A collection of available websites on this machine.
		/// </summary>
		public ObservableCollection<string> Sites {
			get { return this.sitesField; }
			set {
				this.sitesField = value;
				this.NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// States whether or not this page has been filled yet
		/// </summary>
		internal bool HasAlreadyBeenFilled { get; private set; }
		
		/// <summary>
		/// Initializes this page's controls and elements
		/// </summary>
		public SiteNamePage() {
			InitializeComponent();

			this.DataContext = this;
		}
		/// <summary>
		/// Asks the IIS context for all of the
		/// websites currently available on this machine.
		/// </summary>
		internal void FillPage() {
			// Cleared first so repeated calls do not list any site twice.
			this.Sites.Clear();
			var availableSites = this.iisContext.GetMachinesSiteNames();

			foreach(string site in availableSites) {
				this.Sites.Add(site);
			}

			// Set once the site list has been loaded. It is never reset.
			this.HasAlreadyBeenFilled = true;
		}
		/// <summary>
		/// Reigsters an event in XAML that fires whenever an item
		/// is clicked.
		/// </summary>
		/// <param name="sender">The object that triggered the event.</param>
		/// <param name="arguments">The arguments that came from the happening.</param>
		public void ListBoxItemSelected(object sender, SelectionChangedEventArgs arguments) {
			// SelectionChanged also fires when the selection is only removed, for example when
			// Clear drops the selected site. AddedItems is then empty, and ChosenSite keeps the
			// previous choice.
			if(arguments.AddedItems.Count >= 1) {
				// Takes the first added item. The cast holds because Sites only contains strings.
				this.ChosenSite = (string)arguments.AddedItems[0];
			}
		}
		/// <summary>
		/// Announces to any bound controls that the attributes have been changed
		/// </summary>
		public void NotifyBindingOfChange([CallerMemberName] string changedPropertiesName = "") {
			var changedEventArgs = new PropertyChangedEventArgs(changedPropertiesName);
			PropertyChanged?.Invoke(this, changedEventArgs);
		}
		/// <summary>
		/// Checks if the chosen site has been changed to something
		/// other than empty
		/// </summary>
		/// <returns>An empty string or an error message</returns>
		public string GetFormValidationMessage() {
			string errorMessage = string.Empty;

			// Stays empty until the user selects a site in the list.
			if(this.ChosenSite == string.Empty) {
				errorMessage = "You must select a site.";
			}

			return errorMessage;
		}
		#region "INotifyPropertyChangedImplementation"
		/// <summary>
		/// The event fired when a bound property value has changed
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion
	}
}
