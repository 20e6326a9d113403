namespace BiPortal.Classes.Licensing
{
    public static class LicenseValidator
    {
        /// <summary>
        /// Asks the licence server about this site's stored keys, and keeps its answer's message as
        /// the validation message shown on activation.
        /// </summary>
        public static bool HasLicence()
        {
            LicenceStorage.GetKeys(out string activationKey, out string computerKey);

            LicenceResult result = LicenceServer.Validate(new LicenceRequest { ActivationKey = activationKey, ComputerKey = computerKey });
            LicenceStorage.StoreValidationMessage(result.Message);

            return result.Valid;
        }
    }
}
