// Stands in for the sign-in (OAuth 2.0) service in front of the Dropbox API and of the Google Drive API; each has one of its own.
// Not rebuilt: there are no accounts and no consent page. The authorize page sends the browser straight back to the
// redirect_uri it was given, with a fresh code (first, as the clients look for "?code=") and the state it was given. The token
// endpoint gives tokens only for a code it issued (once) or for a refresh token it issued; refresh tokens are kept in a file
// beside the service folders, so a saved server entry still signs in after a restart. Access tokens live 4 hours
// (or until ExpireAccessTokens); an API call without a live one gets 401, so the clients run their own re-login.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudServer
{
    public class SignIn
    {
        private const int Lifetime = 14400;
        private readonly ConcurrentDictionary<string, bool> codes = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, DateTime> accessTokens = new ConcurrentDictionary<string, DateTime>();
        private readonly HashSet<string> refreshTokens;
        private readonly string refreshTokenFile;

        public SignIn(string refreshTokenFile)
        {
            this.refreshTokenFile = refreshTokenFile;
            refreshTokens = File.Exists(refreshTokenFile) ? new HashSet<string>(File.ReadAllLines(refreshTokenFile)) : new HashSet<string>();
        }

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

        /// <summary>GET authorize?redirect_uri=...[&state=...]</summary>
        public IResult Authorize(HttpRequest request)
        {
            string back = request.Query["redirect_uri"], state = request.Query["state"], code = NewToken();
            if (string.IsNullOrEmpty(back))
            {
                return Results.BadRequest("redirect_uri is missing");
            }
            codes[code] = true;
            return Results.Redirect(back + "?code=" + code + (string.IsNullOrEmpty(state) ? "" : "&state=" + Uri.EscapeDataString(state)));
        }

        /// <summary>POST token, a form with grant_type authorization_code (code) or refresh_token (refresh_token).</summary>
        public async Task<IResult> Token(HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            var answer = new JsonObject { ["token_type"] = "bearer", ["expires_in"] = Lifetime };
            if (form["grant_type"] == "authorization_code" && codes.TryRemove(form["code"].ToString(), out _))
            {
                string refreshToken = NewToken();
                lock (refreshTokens)
                {
                    refreshTokens.Add(refreshToken);
                    File.AppendAllLines(refreshTokenFile, new[] { refreshToken });
                }
                answer["refresh_token"] = refreshToken;
            }
            else if (form["grant_type"] != "refresh_token" || !refreshTokens.Contains(form["refresh_token"].ToString()))
            {
                return StandIn.Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
            }
            string accessToken = NewToken();
            accessTokens[accessToken] = DateTime.UtcNow.AddSeconds(Lifetime);
            answer["access_token"] = accessToken;
            return StandIn.Json(answer);
        }

        /// <summary>Whether the request's "Authorization: Bearer" token is one given here and still live.</summary>
        public bool Allows(HttpRequest request)
        {
            string token = request.Headers.Authorization.ToString();
            return token.StartsWith("Bearer ") && accessTokens.TryGetValue(token.Substring(7), out var end) && end > DateTime.UtcNow;
        }

        /// <summary>An endpoint filter that answers 401 with the refusal to a request this doesn't allow.</summary>
        public Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object>> Filter(JsonObject refusal)
        {
            return async (context, next) => Allows(context.HttpContext.Request) ? await next(context) : StandIn.Json(refusal, 401);
        }

        public void ExpireAccessTokens()
        {
            accessTokens.Clear();
        }
    }
}
