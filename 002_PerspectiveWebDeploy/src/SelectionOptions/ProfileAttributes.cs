namespace Perspective.WebDeploy.SelectionOptions
{
    /// <summary>
    /// Enumerates seven profile attribute names, each spelled with a lower-case first letter.
    /// </summary>
    enum ProfileAttributes
    {
        publishMethod = 0,
        publishUrl,
        msdeploySite,
        connectionString,
        userName,
        userPWD,
        name
    }
}
