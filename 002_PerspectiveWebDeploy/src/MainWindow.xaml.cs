/*
 * Drives a Telerik wizard for deploying a web package. The constructor picks the page list from
 * AppConfig.DeploymentTarget and hands each page's WizardPage to the wizard. Next first checks the
 * current page's validation message, then does the work the next page needs: extracting the
 * package, filling the site list, reading parameters from IIS or the profile, or deploying. A
 * message or exception is shown and cancels the move.
 */
using Perspective.WebDeploy.Classes;
using Perspective.WebDeploy.Config;
using Perspective.WebDeploy.Deployers;
using Perspective.WebDeploy.FileWrappers;
using Perspective.WebDeploy.Interfaces;
using Perspective.WebDeploy.Pages;
using Perspective.WebDeploy.SelectionOptions;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Perspective.WebDeploy {
	/// <summary>
	/// Hosts the wizard: welcome, package, extraction, then the target (machine and IIS site, or
	/// the Azure publish profile), the parameters and the deployment's results.
	/// </summary>
	public partial class MainWindow : Window {
		private readonly WelcomePage welcomePage = new WelcomePage();
		private readonly LocationPage locationPage = new LocationPage();
		private readonly ExtractFilesPage extractFilesPage = new ExtractFilesPage();
		private readonly MachineNamePage machineNamePage = new MachineNamePage();
		private readonly SiteNamePage siteNamePage = new SiteNamePage();
		private readonly AzurePage azurePage = new AzurePage();
		private readonly ParametersPage parametersPage = new ParametersPage();
		private readonly ResultsPage resultsPage = new ResultsPage();
		/// <summary>
		/// Same pages in the same order as Wizard.WizardPages, so Wizard.SelectedPageIndex indexes
		/// both.
		/// </summary>
		private readonly List<Page> pages;

		public MainWindow() {
			InitializeComponent();
			Title = AppConfig.Title;
			welcomePage.HeaderTitle = AppConfig.Title;
			welcomePage.Message = AppConfig.Welcome;
			locationPage.HeaderTitle = "Package";
			locationPage.Message = "Choose the web deploy package (zip) to install.";
			siteNamePage.HeaderTitle = "Site";
			siteNamePage.Message = "Choose the IIS site to deploy to.";
			azurePage.HeaderTitle = "Azure";
			azurePage.Message = "Choose the site's publish profile (.publishsettings).";
			parametersPage.HeaderTitle = "Parameters";
			parametersPage.Message = "Check the values the site will be deployed with.";
			resultsPage.HeaderTitle = "Results";

			// Azure replaces the machine and site pages with the publish-profile page: six pages
			// instead of seven.
			pages = AppConfig.DeploymentTarget == DeploymentTarget.Azure
				? new List<Page> { welcomePage, locationPage, extractFilesPage, azurePage, parametersPage, resultsPage }
				: new List<Page> { welcomePage, locationPage, extractFilesPage, machineNamePage, siteNamePage, parametersPage, resultsPage };
			foreach (var page in pages) {
				// The wizard hosts each page's wizard page; its bindings keep resolving against the page.
				var wizardPage = (WizardPage)page.Content;
				// A WPF element can have only one logical parent, so the wizard page is taken off
				// the page before the wizard hosts it.
				page.Content = null;
				wizardPage.DataContext = page;
				Wizard.WizardPages.Add(wizardPage);
			}
		}

		/// <summary>
		/// Stays on the page while it reports a validation message or the work for the next page fails.
		/// </summary>
		private void Wizard_Next(object sender, NavigationButtonsEventArgs e) {
			var current = pages[Wizard.SelectedPageIndex];
			var validationMessage = ((IWizardPage)current).GetFormValidationMessage();
			// Validation runs first, so a page that reports a message starts none of the work
			// below.
			if (validationMessage != string.Empty) {
				ExceptionPrinter.PrintAndMaybeCrash(validationMessage, false);
				e.Cancel = true;
				return;
			}
			try {
				if (current == locationPage) {
					extractFilesPage.DeployWithResults(new ExtractDeploymentSettings(locationPage.PackageLocation, PackageFolder.GetExtractFolder()), AppConfig.Verbosity);
				} else if (current == machineNamePage && !siteNamePage.HasAlreadyBeenFilled) {
					siteNamePage.FillPage();
				} else if (current == siteNamePage) {
					parametersPage.FillParamsPageUsingIis(locationPage.PackageLocation, siteNamePage.ChosenSite);
				} else if (current == azurePage) {
					// The profile read here supplies PublishUrl, Username and Password when the
					// parameters page is left.
					azurePage.Profile.ReadNewProfile(azurePage.ProfileLocation);
					parametersPage.FillParamsPageUsingAzure(locationPage.PackageLocation, azurePage.Profile);
				} else if (current == parametersPage) {
					var azure = AppConfig.DeploymentTarget == DeploymentTarget.Azure;
					// Enlarged for the results page before the deployment starts; Wizard_Previous
					// restores the default size.
					Width = SizeChangeDimensions.RESULTS_WIDTH;
					Height = SizeChangeDimensions.RESULTS_HEIGHT;
					// Azure deploys to the profile's publish URL with its credentials; IIS deploys
					// to the chosen machine with empty credentials.
					resultsPage.DeployWithResults(new WebDeploymentSettings(AppConfig.DeploymentTarget, parametersPage.WorkingParameters, PackageFolder.GetExtractFolder(), locationPage.PackageLocation,
						azure ? azurePage.Profile.PublishUrl : machineNamePage.ChosenMachineName,
						azure ? azurePage.Profile.Username : string.Empty,
						azure ? azurePage.Profile.Password : string.Empty), AppConfig.Verbosity);
				}
			} catch (Exception exception) {
				ExceptionPrinter.PrintAndMaybeCrash(exception.Message, false);
				e.Cancel = true;
			}
		}

		private void Wizard_Previous(object sender, NavigationButtonsEventArgs e) {
			// The index still points at the page being left, so this fires when going back from
			// the results page.
			if (pages[Wizard.SelectedPageIndex] == resultsPage) {
				Width = SizeChangeDimensions.DEFAULT_WIDTH;
				Height = SizeChangeDimensions.DEFAULT_HEIGHT;
			}
		}

		private void Wizard_Close(object sender, NavigationButtonsEventArgs e) {
			Close();
		}
	}
}
