using Microsoft.Web.Deployment;
using Perspective.WebDeploy.Deployers;
using Perspective.WebDeploy.FileWrappers;
using Perspective.WebDeploy.Interfaces;
using Perspective.WebDeploy.NetworkContexts;
using Perspective.WebDeploy.SelectionOptions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls.Wizard;

namespace Perspective.WebDeploy.Pages {
	/// <summary>
	/// This is the final page a user sees and shows the result
	/// of setting all the user's chosen parameters on their server along
	/// with a deploy results readout.
	/// </summary>
	public partial class ResultsPage : Page, INotifyPropertyChanged, IWizardPage {
		private WizardPageButtonsDisplayMode buttonModes;
		private string headerTitle = string.Empty;
		private string message = string.Empty;
		private ObservableCollection<string> resultsField = new ObservableCollection<string>();
		private string statusField = string.Empty;
		private DeployResultDumper infoDumpFile = new DeployResultDumper();
		private DeployToWebsite packageDeployer = new DeployToWebsite();
		private CancellationTokenSource cancellationSource = new CancellationTokenSource();
		private bool isBusy;

		/// <summary>
		/// The display mode for the wizard's buttons shown at the bottom of this page.
		/// </summary>
		public WizardPageButtonsDisplayMode ButtonModes {
			get { return this.buttonModes; }
			set {
				this.buttonModes = value;
				this.NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// The visual title of this wizard page.
		/// </summary>
		public string HeaderTitle {
			get { return this.headerTitle; }
			set {
				this.headerTitle = value;
				this.NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// A message shown to the user on this particular wizard page.
		/// </summary>
		public string Message {
			get { return this.message; }
			set {
				this.message = value;
				this.NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// A collection of all the status messages sent from the deployer.
		/// </summary>
		public ObservableCollection<string> Results {
			get { return this.resultsField; }
			set {
				this.resultsField = value;
				this.NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// A string representation of the current deployment's status.
		/// </summary>
		public string Status {
			get { return this.statusField; }
			set {
				this.statusField = value;
				this.NotifyBindingOfChange();
			}
		}
		/// <summary>
		/// States whether or not a deployment is currently running.
		/// </summary>
		internal bool IsDeploying { get; private set; }
		/// <summary>
		/// Controls whether or not the busy indicator is show on this page.
		/// </summary>
		public bool IsBusy {
			get { return this.isBusy; }
			set {
				this.isBusy = value;
				this.NotifyBindingOfChange();
			}
		}

		/// <summary>
		/// Constructs the page's components,assigns them their data context
		/// and establishes an event handler from the deployer's trace method.
		/// </summary>
		public ResultsPage() {
			this.InitializeComponent();

			this.DataContext = this;
			this.packageDeployer.DeployTraceUpdated += PrintCurrentTrace;
		}
		/// <summary>
		/// Starts the deployer and pushes all information back to the main window.
		/// </summary>
		/// <param name="deploymentSettings">The settings describing the package and its destination.</param>
		/// <param name="verbosity">How detailed the deployer's trace messages should be.</param>
		internal void DeployWithResults(WebDeploymentSettings deploymentSettings, TraceLevel verbosity) {
			// Hides the wizard buttons while deploying. The continuation below restores them.
			ButtonModes = WizardPageButtonsDisplayMode.None;

			HideLogButton();
			infoDumpFile.StartFresh();
			// Cancels and disposes the previous token source before a new one is created, so the
			// new deployment never receives an already cancelled token.
			CleanUpPreviousTask();
			this.cancellationSource = new CancellationTokenSource();

			Results.Clear();
			this.Status = DeploymentStates.Deploying.ToString();
			this.IsDeploying = true;
			this.IsBusy = true;
			
			// The continuation may run off the UI thread. IsDeploying is a plain property and is
			// set directly, while everything bound or visual goes through the Dispatcher.
			this.packageDeployer.Deploy(deploymentSettings, cancellationSource.Token, verbosity).ContinueWith(deploymentTask => {
				this.IsDeploying = false;
				// ContextIdle is lower than the Loaded priority used in PrintCurrentTrace. Trace
				// lines already queued are therefore shown before the final status.
				this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => {
					this.Status = deploymentTask.Result.ToString();
					this.logButton.Visibility = Visibility.Visible;

					// Any result other than these two leaves the buttons hidden.
					if(deploymentTask.Result == DeploymentStates.Succeeded) {
						this.ButtonModes = WizardPageButtonsDisplayMode.Cancel;
					} else if(deploymentTask.Result == DeploymentStates.Failed) {
						this.ButtonModes = WizardPageButtonsDisplayMode.Previous | WizardPageButtonsDisplayMode.Finish;
					}

					this.IsBusy = false;
				}));
				// Runs on the continuation's thread without waiting for the queued UI update.
				infoDumpFile.PrintEntireBuffer();
			});
		}
		/// <summary>
		/// Hides the log file button before a new deployment starts.
		/// </summary>
		private void HideLogButton() {
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
				this.logButton.Visibility = Visibility.Hidden;
			}));

			this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {

			}));
		}
		/// <summary>
		/// Cancels any previous deployments when running the process again.
		/// </summary>
		internal bool CleanUpPreviousTask() {
			bool cancelledNow = false;

			// Returns true whenever the source has not yet been cancelled. The first deployment
			// also cancels the initial source, so that call returns true even though nothing was
			// running.
			if(!this.cancellationSource.IsCancellationRequested) {
				cancelledNow = true;

				cancellationSource.Cancel();
				cancellationSource.Dispose();

				this.IsDeploying = false;
			}

			return cancelledNow;
		}
		/// <summary>
		/// Internal event handler that prints all of the deployer's status messages to the window as they happen
		/// </summary>
		/// <param name="sender">The object that raised the event.</param>
		/// <param name="arguments">The arguments involved with the event.</param>
		public void PrintCurrentTrace(object sender, DeploymentTraceEventArgs arguments) {
			// Trace events can arrive off the UI thread, so the list and the scroll view are only
			// touched through the Dispatcher.
			this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {
				Results.Add(arguments.Message);
				this.resultsScrollView.ScrollToEnd();
			}));
			// Buffered outside the Dispatcher, so the log records messages in arrival order
			// however far the UI lags behind.
			infoDumpFile.AppendToBuffer(arguments.Message);
		}

		/// <summary>
		/// Announces to any bound controls that the attributes have been changed
		/// </summary>
		public void NotifyBindingOfChange([CallerMemberName] string changedPropertiesName = "") {
			var changedEventArgs = new PropertyChangedEventArgs(changedPropertiesName);
			PropertyChanged?.Invoke(this, changedEventArgs);
		}
		/// <summary>
		/// Fired when the log button is clicked. Opens the log file
		/// as long as the current state of the deployment is finished
		/// </summary>
		public void logButtonClicked(object sender, MouseButtonEventArgs e) {
			// The link stays hidden until a deployment ends, so only a finished run's log is
			// opened. Process.Start on a file path opens it with the program associated with its
			// extension.
			if(this.logButton.Visibility == Visibility.Visible) {
				Process.Start(infoDumpFile.FullFileAddress);
			}
		}
		/// <summary>
		/// Returns an empty string because this page does not have
		/// any fields to validate
		/// </summary>
		/// <returns>An empty string</returns>
		public string GetFormValidationMessage() {
			return string.Empty;
		}
		/// <summary>
		/// Cleans up the deployment's listener events and removes
		/// the resource handles it had.
		/// </summary>
		~ResultsPage() {
			// Unhooks the trace handler and cancels any outstanding token when the page is
			// finalized.
			this.packageDeployer.DeployTraceUpdated -= PrintCurrentTrace;
			this.CleanUpPreviousTask();
		}
		#region "INotifyPropertyChanged"
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion
	}
}
