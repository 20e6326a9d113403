/*
 * Runs a package extraction from a wizard page and reports its progress through bound properties.
 * DeployWithResults cancels any earlier run and starts ExtractNetPackage.Deploy with a fresh
 * cancellation token. When that task completes, it posts the outcome to the UI dispatcher, which
 * sets Status, the enabled wizard buttons and the log link. Trace messages the deployer raises
 * during a run are collected in a DeployResultDumper buffer. The buffer is written out once the
 * task finishes and can then be opened from the log link. Every bindable property raises
 * PropertyChanged through NotifyBindingOfChange, and CallerMemberName supplies the property name.
 */
using System;
using Perspective.WebDeploy.Interfaces;
using Telerik.Windows.Controls.Wizard;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Perspective.WebDeploy.Deployers;
using Perspective.WebDeploy.FileWrappers;
using Microsoft.Web.Deployment;
using System.ComponentModel;
using System.Windows.Input;
using Perspective.WebDeploy.SelectionOptions;
using System.Windows.Threading;

namespace Perspective.WebDeploy.Pages
{
    public partial class ExtractFilesPage : Page, INotifyPropertyChanged, IWizardPage
    {
        public WizardPageButtonsDisplayMode ButtonModes
        {
            get { return buttonModes; }
            set { buttonModes = value; NotifyBindingOfChange(); }
        }

        public string HeaderTitle
        {
            get { return headerTitle; }
            set { headerTitle = value; NotifyBindingOfChange(); }
        }

        public string Message
        {
            get { return message; }
            set { message = value; NotifyBindingOfChange(); }
        }

        public string Status
        {
            get { return statusField; }
            set { statusField = value; NotifyBindingOfChange(); }
        }
        /// <summary>
        /// Set to true when a run starts, and to false when its continuation runs or a cancel is
        /// issued. Unlike the properties above, it does not raise PropertyChanged, so bindings
        /// never see it change.
        /// </summary>
        internal bool IsDeploying { get; private set; } = false;
        public bool IsBusy
        {
            get { return isBusy; }
            set { isBusy = value; NotifyBindingOfChange(); }
        }

        WizardPageButtonsDisplayMode buttonModes;
        private string headerTitle = string.Empty;
        private string message = string.Empty;
        private string statusField = string.Empty;
        bool isBusy = false;

        private DeployResultDumper infoDumpFile = new DeployResultDumper();
        private ExtractNetPackage packageDeployer = new ExtractNetPackage();

        /// <summary>
        /// Replaced on every DeployWithResults call. CleanUpPreviousTask cancels and disposes the
        /// current source before the new one is assigned.
        /// </summary>
        private CancellationTokenSource cancellationSource = new CancellationTokenSource();

        public ExtractFilesPage()
        {
            InitializeComponent();
            DataContext = this;

			// Subscribed once for the life of the page, so the trace messages of every run go into
			// the same infoDumpFile. The finalizer removes the handler.
			packageDeployer.DeployTraceUpdated += PrintCurrentTrace;
        }

        internal void DeployWithResults(ExtractDeploymentSettings deploymentSettings,
            System.Diagnostics.TraceLevel verbosity)
        {
            // Disables all wizard buttons while extracting, so the user can neither advance nor go
            // back during a run. The continuation re-enables buttons according to the outcome.
            ButtonModes = WizardPageButtonsDisplayMode.None;
            HideLogButton();
            infoDumpFile.StartFresh();
            CleanUpPreviousTask();
            cancellationSource = new CancellationTokenSource();

            Status = "Extracting files...";
            IsDeploying = true;
            IsBusy = true;
            // The continuation is not tied to the UI thread, so the updates to logButton and the
            // bound properties are posted through the Dispatcher, while IsDeploying and the buffer
            // dump run directly on the continuation's thread.
            packageDeployer.Deploy(deploymentSettings, cancellationSource.Token, verbosity)
                           .ContinueWith((deploymentTask) =>
                           {
                               IsDeploying = false;
                               // At ContextIdle priority this runs after the Normal-priority
                               // callback queued by HideLogButton. A hide requested at the start
                               // can therefore never come after the log link is shown for this
                               // run.
                               this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                               {
	                               // Only Extracted and Failed change Status and the buttons. Any
	                               // other result clears IsBusy but leaves ButtonModes at None.
	                               if (deploymentTask.Result == DeploymentStates.Extracted)
	                               {
		                               Status = "Please click next to continue.";
		                               ButtonModes = WizardPageButtonsDisplayMode.IsNextButtonEnabled |
		                                             WizardPageButtonsDisplayMode.IsBackButtonEnabled;
	                               }
	                               else if (deploymentTask.Result == DeploymentStates.Failed)
	                               {
		                               Status = "An error occured extracting files, please open the log file below.";
		                               logButton.Visibility = Visibility.Visible;
		                               ButtonModes = WizardPageButtonsDisplayMode.IsCancelButtonEnabled |
		                                             WizardPageButtonsDisplayMode.IsBackButtonEnabled;
	                               }

                                   IsBusy = false;
                               }));

	                           // Writes the collected trace after every run, whatever its result.
	                           // It runs on the continuation's thread and does not wait for the
	                           // dispatched UI update above.
	                           infoDumpFile.PrintEntireBuffer();
                           });
        }

        private void HideLogButton()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                logButton.Visibility = Visibility.Hidden;
            }));

            this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
            }));
        }

        /// <summary>
        /// Returns true only if this call issued the cancel. If the source was already cancelled,
        /// it is left as it is and false is returned. Once cancelled here the source is also
        /// disposed, so it must be replaced before reuse, as DeployWithResults does right after
        /// calling this.
        /// </summary>
        internal bool CleanUpPreviousTask()
        {
	        bool cancelledNow = false;

	        if (!cancellationSource.IsCancellationRequested)
	        {
				cancelledNow = true;
				cancellationSource.Cancel();
				cancellationSource.Dispose();
				IsDeploying = false;
			}

	        return cancelledNow;
        }

        #region Message printers

        /// <summary>
        /// Handler for DeployTraceUpdated. It only adds the message to the buffer, and
        /// PrintEntireBuffer writes the file when the run ends.
        /// </summary>
        public void PrintCurrentTrace(object sender, DeploymentTraceEventArgs arguments)
        {
            infoDumpFile.AppendToBuffer(arguments.Message);
        }

        #endregion

        #region Other utils

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyBindingOfChange([System.Runtime.CompilerServices.CallerMemberName]string changedPropertiesName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(changedPropertiesName));
        }

        #endregion

        #region Mouse events
        public void LogButtonClicked(object sender, MouseButtonEventArgs e)
        {
            // Opens the log file with its default program only while the link is shown, which
            // happens only after a failed run.
            if (logButton.Visibility == Visibility.Visible)
            {
                System.Diagnostics.Process.Start(infoDumpFile.FullFileAddress);
            }
        }

        #endregion

        /// <summary>
        /// Always returns an empty message, so this page never blocks the wizard on validation.
        /// </summary>
        public string GetFormValidationMessage()
        {
            return string.Empty;
        }

        ~ExtractFilesPage()
        {
	        packageDeployer.DeployTraceUpdated -= PrintCurrentTrace;
			CleanUpPreviousTask();
        }
    }
}
