/*
 * HmaProxy sends a JSON POST through RestSharp, logs the request and the response, and then calls
 * the fiscal printer on a new, empty Receipt. The result is true only when both the HTTP call and
 * the printer call succeed. HmaTest holds an id and a message, and LookupName gives back fixed
 * strings.
 */
using FiscalPrinter;
using Newtonsoft.Json;
using PMSDefinitions;
using RestSharp;
using Serilog;

namespace FrCmdSource.CALDEVIK
{
    public class HmaTest
    {
        public int Id { get; set; }
        public string Msg { get; set; } = "Supppperrrr Test!";
    }

    public class HmaProxy
    {
        public IFiscalPrinter _fr;
        public ILogger _log;
        public RestClient HmaWebClient;

        public HmaProxy(
                ref FiscalPrinter.IFiscalPrinter printer,
                ref ILogger log,
                ref PMSDefinitions.JalrevexWebServerConfiguration jalrevexWebServerConfig)
        {

            this._fr = printer;
            this._log = log;

            // The configured HmaUri is used; the test endpoint only when none is configured.
            this.HmaWebClient = new RestClient(jalrevexWebServerConfig.HmaUri ?? "https://hma.example/tests/rest_client/");
        }
        public bool PostHmaTest(string body)
        {
            var req = new RestRequest("/post", Method.POST) { RequestFormat = DataFormat.Json };
            _log.Debug($"Отправляем: {body}");
            req.AddJsonBody(body);
            var response = HmaWebClient.Execute(req);
            // TestResponse runs first, so the printer is called even when the request failed.
            // IsSuccessful is checked only if that printer call returns true.
            return TestResponse(response.Content) && response.IsSuccessful;
        }

        /// <summary>
        /// The response text is only logged. The return value comes from ShowProperties on a fresh
        /// Receipt.
        /// </summary>
        bool TestResponse(string respData)
        {
            _log.Debug($"Получен ответ: {respData}");
            Receipt receipt = new Receipt();
            return _fr.ShowProperties(ref receipt);
        }

        /// <summary>
        /// The id is ignored, and every call returns the same three strings.
        /// </summary>
        public static (string Name, string Surname, string Pathronymic) LookupName(long id)
        {
            string name = "XXX";
            string surname = "YYY";
            string pathronymic = "ZZZ";
            return (name, surname, pathronymic);
        }
    }
}
