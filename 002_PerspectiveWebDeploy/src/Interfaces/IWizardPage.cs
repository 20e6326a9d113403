namespace Perspective.WebDeploy.Interfaces
{
    /// <summary>
    /// Declares a page with a header title, a message and a validation-message getter.
    /// </summary>
    interface IWizardPage
    {
        string GetFormValidationMessage();

        string HeaderTitle { get; set; }

        string Message { get; set; }
    }
}
