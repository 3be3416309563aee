/*
 * Starts the view model's web service after loading settings and initializing, then checks ping,
 * dialling and shutdown over HTTP.
 */
using BraraVik.ViewModel;
using BraraVikTapiAsterisk;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace BraraVik.Tests
{
    public class WebServiceTests
    {
        [Fact]
        public async Task WebService_AnswersPingAndDialsOnTheProgramsProviderUntilShutDown()
        {
            // Reset runs first so that LoadSettings reads the program's settings, with LogVerbose
            // switched on.
            TestConfig.Reset("LogVerbose", "True");
            MainWindowViewModel viewModel = new MainWindowViewModel();
            viewModel.LoadSettings();
            viewModel.Initialize();
            viewModel.InitializeWCFService();
            string uri = TestConfig.Get("URI");
            Assert.StartsWith("http://localhost:", uri);

            using (HttpClient client = new HttpClient())
            {
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(uri + "/api/BraraVik")).StatusCode);

                // The answer to MakeCall follows the call log handler, which needs WPF: only the dialling is checked.
                await client.GetAsync(uri + "/api/BraraVik/5551234567/2");
                // The trailing 2 in the MakeCall path selects the line, so the provider's active
                // line must be 2.
                Assert.Equal(2, StubCtiProvider.Latest.ActiveLine.Id);
                Assert.Contains("Dialing 5551234567 on Line 2", viewModel.CallTrace);

                viewModel.ShutdownWCFService();
                // Once the service is shut down, the request cannot connect and throws instead of
                // returning a status code.
                await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.GetAsync(uri + "/api/BraraVik"));
            }
        }
    }
}
