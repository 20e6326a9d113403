/*
 * Parses Tableau Server XML responses into the sign-in token, pagination, workbooks and views.
 * Every element lookup is qualified with the Tableau API namespace, while attributes are read
 * without a namespace. Missing elements or attributes throw instead of yielding defaults, and that
 * fails the sync run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BiPortal.Classes.Connectors.TableauServer;

internal class TabServResponses {
	private static XNamespace TableauApiNs => "http://tableau.com/api";

	internal static LoginToken GetTokenFromSignIn(string responseContent) {
		XDocument response = XDocument.Parse(responseContent);
		// First takes the first match and throws if there is none, so a reply lacking the token,
		// site or user fails sign-in.
		string token = response.Descendants(TableauApiNs + "credentials").Attributes("token").First().Value;
		string siteId = response.Descendants(TableauApiNs + "site").Attributes("id").First().Value;
		string contentUrl = response.Descendants(TableauApiNs + "site").Attributes("contentUrl").First().Value;
		string userId = response.Descendants(TableauApiNs + "user").Attributes("id").First().Value;
		return new (token, userId, siteId, contentUrl);
	}

	internal static IEnumerable<Workbook> GetWorkbooksFromResponse(string responseContent) {
		XDocument response = XDocument.Parse(responseContent);

		// The query is lazy: workbooks are built only when the caller enumerates them, so a
		// missing attribute surfaces at the caller's AddRange.
		IEnumerable<Workbook> workbooks = from w in response.Descendants(TableauApiNs + "workbook")
			select new Workbook() {
				// Boolean.Parse accepts only true or false text, ignoring case. Tags come from the
				// label of every descendant tag element.
				Id = w.Attribute("id").Value,
				Name = w.Attribute("name").Value,
				ContentUrl = w.Attribute("contentUrl").Value,
				ShowTabs = Boolean.Parse(w.Attribute("showTabs").Value),
				Tags = (from t in w.Descendants(TableauApiNs + "tag") select t.Attribute("label").Value).ToList()
			};

		return workbooks;
	}

	internal static Pagination GetPaginationFromResponse(string responseContent) {
		XDocument response = XDocument.Parse(responseContent);
		// Only the first pagination element is read, and the page size comes from the server's
		// reply rather than the size requested.
		XElement paginationElement = response.Descendants(TableauApiNs + "pagination").First();

		return new() {
			PageNumber = Int32.Parse(paginationElement.Attribute("pageNumber").Value),
			PageSize = Int32.Parse(paginationElement.Attribute("pageSize").Value),
			TotalAvailable = Int32.Parse(paginationElement.Attribute("totalAvailable").Value)
		};
	}

	internal static IEnumerable<View> GetViewsFromResponse(string responseContent) {
		XDocument response = XDocument.Parse(responseContent);

		IEnumerable<View> views = from w in response.Descendants(TableauApiNs + "view")
			select new View() {
				Id = w.Attribute("id").Value,
				Name = w.Attribute("name").Value,
				ContentUrl = w.Attribute("contentUrl").Value,
			};

		return views;
	}
}
