/*
 * Adds OWIN middleware that copies a bearer_token query parameter into an Authorization Bearer
 * header when the request has none. Later middleware then sees an ordinary header.
 */
using Microsoft.Owin;
using Owin;

namespace BiPortal.Classes.DirectoryServices
{
	public static class QueryStringBearerTokens
	{
		public static void UseQueryStringBearerValidation(this IAppBuilder app)
		{
			app.Use(async (context, next) =>
			{
				if (string.IsNullOrEmpty(context.Request.Headers.Get("Authorization")))
				{
					var bearerToken = context.Request.Query.Get("bearer_token");

					if (!string.IsNullOrWhiteSpace(bearerToken))
						context.Request.Headers.Add("Authorization", new[] {"Bearer " + bearerToken});
				}

				await next.Invoke();
			});
		}
	}
}
