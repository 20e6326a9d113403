/*
 * Holds the connection and publishing settings for the custom assets source as plain settable
 * properties, with no defaults or checks.
 */
namespace BiPortal.Classes.Connectors.CustomAssets;

public class CustomAssetsConfiguration {
	public string? Username { get; set; }
	public string? Password { get; set; }
	public string? Server { get; set; }
	public string? Database { get; set; }
	public string? Schema { get; set; }
	public bool UseIntegratedSecurity { get; set; }
	public bool TryToPublish { get; set; }
}
