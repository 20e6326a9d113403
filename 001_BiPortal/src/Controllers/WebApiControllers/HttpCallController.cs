/*
 * Stores configurable outbound HTTP calls and runs them on behalf of the signed-in consumer.
 * RunHttpCall loads a stored call and puts the user's UPN wherever the {{upn}} token appears in
 * the URL, headers and body. It sends the request through one shared HttpClient and passes the
 * remote response straight back. The remaining endpoints let administrators list, read, create,
 * replace and delete the stored calls; writes are limited to standard nodes.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
	public class HttpCallController : BaseController
	{
		/// <summary>
		/// One static client is reused by every call instead of being created per request.
		/// </summary>
		private static readonly HttpClient _httpClient = new HttpClient();
		private const string UpnToken = "{{upn}}";

		[HttpGet]
		[Route("api/httpcall/run/{id}")]
		[ResponseType(typeof(string))]
		[BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
		public async Task<HttpResponseMessage> RunHttpCall(int id)
		{
			// Request filters apply here, so a call outside the filtered set yields the same 404
			// as a missing one.
			var httpCall = await db.HttpCalls
				.ApplyRequestFilters(Request)
				.FirstOrDefaultAsync(x => x.Id == id);

			if (httpCall == null)
			{
				var httpCallNotFoundResponse = new HttpResponseMessage(HttpStatusCode.NotFound)
				{
					Content = new StringContent($"Http call with Id {id} not found"),
				};
				return httpCallNotFoundResponse;
			}

			IDirectoryActions actions = DirectoryServicesFactory.GetActions();
			string upn = actions.GetCurrentUserUpn();
			string encodedUpn = System.Uri.EscapeDataString(upn);

			var request = new HttpRequestMessage(httpCall.GetHttpMethod, httpCall.Url.Replace(UpnToken, encodedUpn));

			// Headers are stored as a JSON array of key/value pairs and added one by one.
			List<KeyValue> headers = JsonConvert.DeserializeObject<List<KeyValue>>(httpCall.Headers);
			foreach (var header in headers)
			{
				request.Headers.Add(header.Key, header.Value.Replace(UpnToken, upn));
			}

			// A body is attached only when it is not blank, using the stored ContentType and
			// UTF-8.
			if (!string.IsNullOrWhiteSpace(httpCall.Body))
			{
				request.Content = new StringContent(
					httpCall.Body.Replace(UpnToken, upn),
					Encoding.UTF8,
					httpCall.ContentType);
			}

			// Called with the final absolute URI, after token replacement, before the request goes
			// out.
			HttpUtils.SetConnectionLeaseLifetime(request.RequestUri.ToString());

			var response = await _httpClient.SendAsync(request);

			// The remote status code, headers and content are returned to the caller unchanged.
			return response;
		}

		[HttpGet]
		[Route("api/httpcall")]
		[ResponseType(typeof(IEnumerable<HttpCall>))]
		[BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
		public IHttpActionResult GetHttpCalls()
		{
			return Ok(db.HttpCalls.ApplyRequestFilters(Request));
		}

		// GET: api/httpcall/5
		[ResponseType(typeof(HttpCall))]
		[HttpGet]
		[Route("api/httpcall/{id}")]
		[BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
		public async Task<IHttpActionResult> GetHttpCall(int id)
		{
			// FindAsync looks up by primary key only.
			HttpCall httpCall = await db.HttpCalls.FindAsync(id);
			if (httpCall == null) return NotFound();
			return Ok(httpCall);
		}

		// PUT: api/httpcall
		[ResponseType(typeof(void))]
		[HttpPut]
		[Route("api/httpcall")]
		[RequireStandardNode]
		[BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
		public async Task<IHttpActionResult> PutHttpCall(HttpCall httpCall)
		{
			if (!ModelState.IsValid) return BadRequest(ModelState);
			// A 404 is returned when no row matches, using the rules in EntityExists.
			if (!EntityExists(httpCall.Id, httpCall.SourceSystemId)) return NotFound();

			// Marking the whole entity Modified overwrites every mapped column with the posted
			// values, not just the changed ones.
			db.Entry(httpCall).State = EntityState.Modified;

			await db.SaveChangesAsync();
			return Ok();
		}

		// POST: api/httpcall
		[ResponseType(typeof(void))]
		[HttpPost]
		[Route("api/httpcall")]
		[RequireStandardNode]
		[BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
		public async Task<IHttpActionResult> PostHttpCall(HttpCall httpCall)
		{
			if (!ModelState.IsValid) return BadRequest(ModelState);

			db.HttpCalls.Add(httpCall);
			await db.SaveChangesAsync();

			return Ok();
		}

		// DELETE: api/httpcall/5
		[ResponseType(typeof(void))]
		[HttpDelete]
		[Route("api/httpcall/{id}")]
		[RequireStandardNode]
		[BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
		public async Task<IHttpActionResult> DeleteHttpCall(int id)
		{
			HttpCall httpCall = await db.HttpCalls.FindAsync(id);
			if (httpCall == null) return NotFound();

			db.HttpCalls.Remove(httpCall);
			await db.SaveChangesAsync();

			return Ok();
		}

		private bool EntityExists(int id, int sourceSystemId)
		{
			// A SourceSystemId of 0 means match by Id alone; otherwise both must match, so Id 5
			// with SourceSystemId 2 fails if row 5 belongs to system 3.
			if (sourceSystemId != 0) return db.HttpCalls.Count(x => x.Id == id && x.SourceSystemId == sourceSystemId) > 0;
			else return db.HttpCalls.Count(x => x.Id == id) > 0;
		}
	}
}
