/*
 * Lets the user pick either this computer's name or a typed custom name for use by later steps.
 * Two checked properties exclude each other through their setters. GetFormValidationMessage turns
 * the active choice into ChosenMachineName and returns an error text when neither option is
 * checked. Every bound property notifies through NotifyBindingOfChange.
 */
using System;
using Perspective.WebDeploy.Interfaces;
using Perspective.WebDeploy.NetworkContexts;
using Perspective.WebDeploy.SelectionOptions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Perspective.WebDeploy.Pages
{
    public partial class MachineNamePage : Page, IWizardPage, INotifyPropertyChanged
    {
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

        public string MyMachineName
        {
            get { return myMachinesField; }
            set { myMachinesField = value; NotifyBindingOfChange(); }
        }

        /// <summary>
        /// The getter never returns null, because a null set is stored as false. Setting true first
        /// sets CustomMachineChecked to false, and with false that setter skips its own branch, so
        /// the two setters don't call each other in a loop. Trace: MyMachineChecked = true →
        /// CustomMachineChecked = false → stores false and notifies → this stores true and
        /// notifies.
        /// </summary>
        public bool? MyMachineChecked
        {
            get { return myCheckedField.GetValueOrDefault(); }
            set
            {
                if (value == true) CustomMachineChecked = false;
                myCheckedField = value.GetValueOrDefault(); NotifyBindingOfChange();
            }
        }

        public string CustomMachineName
        {
            get { return customMachinesField; }
            set { customMachinesField = value; NotifyBindingOfChange(); }
        }

        /// <summary>
        /// Mirror of MyMachineChecked: setting true clears the local option, and null is stored as
        /// false.
        /// </summary>
        public bool? CustomMachineChecked
        {
            get { return customCheckedField.GetValueOrDefault(); }
            set
            {
                if (value == true) MyMachineChecked = false;
                customCheckedField = value.GetValueOrDefault(); NotifyBindingOfChange();
            }
        }

        private string headerTitle = string.Empty;
        private string message = string.Empty;
        private string myMachinesField = string.Empty;
        private bool? myCheckedField = false;
        private string customMachinesField = string.Empty;
        private bool? customCheckedField = false;

        internal string ChosenMachineName { get; private set; } = string.Empty;

        private IisContext iisContext = new IisContext();

        public MachineNamePage()
        {
            InitializeComponent();
            DataContext = this;

            // Pre-fills the first option with the name Environment.MachineName reports for this
            // computer.
            MyMachineName = Environment.MachineName;
        }

        /// <summary>
        /// An empty string means the page is valid. As a side effect, ChosenMachineName is set only
        /// when an option is checked and otherwise keeps its previous value.
        /// </summary>
        public string GetFormValidationMessage()
        {
            string errorMessage = string.Empty;

            // If both flags were true, the local machine name would win, though the setters keep
            // at most one of them true.
            if (MyMachineChecked == true || CustomMachineChecked == true)
            {
                if (MyMachineChecked == true)
                    ChosenMachineName = MyMachineName;
                else
                    ChosenMachineName = CustomMachineName;

                errorMessage = ValidateMachineName(ChosenMachineName);
            }
            else
                errorMessage = "You must enter a machine name.";

            return errorMessage;
        }

        private string ValidateMachineName(string machineName)
        {
            return string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyBindingOfChange([System.Runtime.CompilerServices.CallerMemberName]string changedPropertiesName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(changedPropertiesName));
        }
    }
}
