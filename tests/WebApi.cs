/*
 * Hosts the Web API in process for the tests, with test parallelization turned off for the whole
 * assembly. ConfigureWebHost changes the Negotiate scheme's handler type after the app's own
 * authentication setup, so its requests reach TestSignIn. Client hands out clients of the one
 * shared Instance and adds the header that TestSignIn reads as the user name.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IposCore.Tests
{
    /// <summary>
    /// The Web API's own Program on a test server, with one change: the Negotiate scheme's handler is swapped
    /// for one that signs in the requests carrying the header X-Test-User.
    /// </summary>
    public class WebApi : WebApplicationFactory<IposCoreWebApi.Controllers.StoresController>
    {
        public static readonly WebApi Instance = new();

        protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
        {
            // PostConfigure runs after the app's own Configure calls, so the swap holds over
            // Program's own Negotiate registration; the SchemeMap indexer throws if no scheme is
            // registered under that name.
            builder.ConfigureTestServices(services => services.PostConfigure<AuthenticationOptions>(o =>
                o.SchemeMap[NegotiateDefaults.AuthenticationScheme].HandlerType = typeof(TestSignIn)));
        }

        /// <summary>A client signed in as a user, or anonymous.</summary>
        public static HttpClient Client(bool signedIn = true)
        {
            var client = Instance.CreateClient();
            if (signedIn) client.DefaultRequestHeaders.Add("X-Test-User", "ipos");
            return client;
        }

        class TestSignIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
        {
            protected override Task<AuthenticateResult> HandleAuthenticateAsync()
            {
                // Without the header the handler returns NoResult rather than Fail, so the request
                // simply stays anonymous.
                if (!Request.Headers.TryGetValue("X-Test-User", out var user)) return Task.FromResult(AuthenticateResult.NoResult());
                // The header value becomes the Name claim, "ipos" for clients from Client; giving
                // the scheme name as authentication type makes the identity count as
                // authenticated.
                var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user.ToString()) }, Scheme.Name);
                return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
            }
        }
    }
}
