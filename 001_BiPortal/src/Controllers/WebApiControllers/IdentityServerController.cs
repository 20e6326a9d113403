/*
 * Lets anonymous clients exchange a refresh token for a new access token at the identity server's
 * token endpoint. It copies the token response into a RefreshTokenResponse and adds an absolute
 * expiry time.
 */
using BiPortal.Classes.DirectoryServices.IdentServer;
using BiPortal.Models.DTOs;
using IdentityModel.Client;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace BiPortal.Controllers.WebApiControllers
{
	[AllowAnonymous]
	public class IdentityServerController : BaseController
	{
		private static readonly HttpClient _httpClient = new HttpClient();

		/// <summary>
		/// The refresh token travels in the URL path, and no role check applies because the class
		/// allows anonymous access.
		/// </summary>
		[Route("api/IdentityServer/{refreshToken}")]
		[HttpGet]
		public async Task<RefreshTokenResponse> RefreshAccessToken(string refreshToken)
		{
			var tokenResponse = await GetRefreshTokenAsync(refreshToken);

			RefreshTokenResponse response = new RefreshTokenResponse()
			{
				HttpErrorStatusCode = tokenResponse.HttpStatusCode,
				AccessToken = tokenResponse.AccessToken,
				IsError = tokenResponse.IsError,
				Error = tokenResponse.Error,
				Expiry = DateTimeOffset.Now.AddSeconds(tokenResponse.ExpiresIn).ToUnixTimeMilliseconds(),
				HttpErrorReason = tokenResponse.HttpErrorReason,
				RefreshToken = tokenResponse.RefreshToken,
				TokenType = tokenResponse.TokenType,
				ExpiresIn = tokenResponse.ExpiresIn
			};

			return response;
		}

		private async Task<TokenResponse> GetRefreshTokenAsync(string refreshToken)
		{
			// Sends the refresh-token grant with this portal's client id and secret to Authority +
			// "/connect/token".
			var response = await _httpClient.RequestRefreshTokenAsync(new RefreshTokenRequest
			{
				Address = IdentServerSettings.Authority + "/connect/token",
				ClientId = IdentServerSettings.ClientId,
				ClientSecret = IdentServerSettings.ClientSecret,
				RefreshToken = refreshToken,
			});
			return response;
		}
	}
}
