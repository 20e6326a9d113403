/*
 * Builds the XML sign-in bodies for Tableau Server, one for a username and password and one for a
 * personal access token. Each nests the credentials and the target site under tsRequest. Each
 * passes the configured secret through Decrypt first, then sends the XML as UTF-8 application/xml.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Linq;
using BiPortal.Models.Entities;
using static BiPortal.Classes.Utils.Encryption;

namespace BiPortal.Classes.Connectors.TableauServer;

internal class TabServRequests {
	internal static StringContent UserPassSignInRequest(string userName, string password, string contentUrl) {
		XElement request = new XElement("tsRequest",
			new XElement("credentials",
				new XAttribute("name", userName),
				new XAttribute("password", Decrypt(password)),
				new XElement("site",
					new XAttribute("contentUrl", contentUrl)
				)
			)
		);

		return FormattedStringContent(request);
	}

	internal static StringContent PATSignInRequest(string patName, string patSecret, string contentUrl) {
		XElement request = new XElement("tsRequest",
			new XElement("credentials",
				new XAttribute("personalAccessTokenName", patName),
				new XAttribute("personalAccessTokenSecret", Decrypt(patSecret)),
				new XElement("site",
					new XAttribute("contentUrl", contentUrl)
				)
			)
		);

		return FormattedStringContent(request);
	}

	private static StringContent FormattedStringContent(XElement xElement) 
		=> new (xElement.ToString(), System.Text.Encoding.UTF8, "application/xml");
}
