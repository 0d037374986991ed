/*
 * Exposes a set of HTTP routes that turn GET and POST requests into calls on
 * JalrevexWebClient._fr, on a QR display reached through QrDispAdapter, and on an optional
 * marking-code verification service, and answers each request with JSON. Each command route runs
 * the same path: the handler checks the request's tm/token signature with CheckSign, builds a
 * Receipt from the query string or the JSON body, calls one `_fr` method, and maps the boolean
 * result and the receipt's JobResult into a ResponseSuccess- or ResponseError-style body. All
 * handlers share the static configuration, logger and `_fr` on JalrevexWebClient, and QR requests
 * also share the static `th` timer thread. The constructor must create the verification module
 * before any payment or verificationMark request can use it; if it doesn't, both paths treat
 * marking verification as switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using LocalModuleCRPTSettings.Config;

using Nancy;
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using IFullService = PMSDefinitions.IFullService;
using HttpStatusCode = Nancy.HttpStatusCode;
using Receipt = PMSDefinitions.Receipt;
using ReceiptData = PMSDefinitions.ReceiptData;
using KKMInfo = PMSDefinitions.KKMInfo;
using MarkingCodeType = PMSDefinitions.MarkingCodeType;
using IFiscalPrinter = FiscalPrinter.IFiscalPrinter;

namespace FrCmdSource.CALDEVIK
{
    /// <summary>
    /// A Nancy module whose constructor registers every route; the private handlers do the work and
    /// catch their own exceptions, so a failure usually comes back as a JSON error body with HTTP
    /// 200 rather than as a server error.
    /// </summary>
    public class WebTransportAdapter : NancyModule
    {
        /// <summary>
        /// Static, so a pending QR "clear" timer started by one request can still be found and
        /// aborted by a later request handled by another module instance.
        /// </summary>
        private static Thread th;
        /// <summary>
        /// Created only when the configuration enables the verification mode; otherwise it stays
        /// null and the flag below stays false, which keeps the null instance from being called.
        /// </summary>
        private VerificationMarkingCodeMode _verificationMarkingCodeMode;
        /// <summary>
        /// Gates all marking-code verification: the payment path checks it before verifying marked
        /// items, and the verificationMark route returns an error while it is false.
        /// </summary>
        private bool IsInitOkVerificationModule;

        /// <summary>
        /// Route registration runs on every construction, and so does the verification-module setup
        /// in the middle, so its IsInitOk result is taken again for each new instance.
        /// </summary>
        public WebTransportAdapter()
        {
            #region WebTransportAdapter specific
            // Plain-text replies that let a caller confirm the host is listening without touching
            // any device or checking a signature.
            Get("orvi", args => "WebTransportAdapter is running!");
            Get("/fr/", args => "WebTransportAdapter FR is running!");

            // Unlike the "showproperties" command under /fr/api, this route performs no tm/token
            // check before calling ShowProperties.
            Get("/showproperties", ps =>
            {
                // Request logging is gated on the configured LogOnCode equalling "007"; the same
                // test is repeated in every route and in LogRequestBody, so changing that value
                // turns all of this extra logging on or off together.
                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                    JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress});
                return (Response)ShowProperties(ps);
            });

            // The captured sn is only logged; ShowProperties never reads its argument, so this
            // route behaves exactly like /showproperties.
            Get("/{sn}/showproperties", ps =>
            {
                var sn = (string)ps["sn"];
                JalrevexWebClient._log.Information(messageTemplate: "Получен {Sn}", sn);

                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                    JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress});
                return (Response)ShowProperties(ps);
            });

            // GET commands without a device number; ProcessGetCommand chooses the action from the
            // {granularity} segment alone.
            Get("/fr/api/{granularity}", parameters =>
            {
                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                    JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress});
                return (Response)ProcessGetCommand(parameters);
            });

            // The {sn} segment is only written to the log; ProcessGetCommand dispatches on
            // granularity and calls the same `_fr`, so the number in the path does not pick a
            // different device here.
            Get("/fr/api/{sn}/{granularity}", parameters =>
            {
                string devSn = (string) parameters.sn;
                JalrevexWebClient._log.Information(messageTemplate:"Операция по ККМ № {Sn}", propertyValues: new object[] { devSn });
                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                    JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress});
                return (Response)ProcessGetCommand(parameters);
            });

            // Hands the captured granularity to ProcessQrDisplayGet, which accepts only "debug"
            // and "api".
            Get("/qrdisp/{granularity}", parameters =>
            {
                string sn = parameters.sn;
                JalrevexWebClient._log.Information(messageTemplate:"Операция по QR дисплею: {Sn}", propertyValues:new object[] { sn });

                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                    JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress});
                return (Response)ProcessQrDisplayGet(parameters);
            });
            #endregion

            #region VerificationMarkingCodeMode - Предварительная

            // The verification service is built only when the configuration asks for it, so with
            // the option off there is no instance and IsInitOkVerificationModule keeps its default
            // of false.
            if (JalrevexWebClient.WebSrvConfig.VerificationMarkingCodeMode)
            {
                // The logger is passed by reference to the service's constructor, so the service
                // works with the same static logger field as this module.
                _verificationMarkingCodeMode = new VerificationMarkingCodeMode(ref JalrevexWebClient._log)
                {

                };

                // Stores whether the service came up; later requests consult this flag instead of
                // calling the service again to find out.
                IsInitOkVerificationModule = _verificationMarkingCodeMode.IsInitOk();
            }

            #endregion

            #region WEB-Transport - Протокол Атол
            // Logs after the command has run, so with logging on the request line appears after
            // any messages written while processing it.
            Post("fr/api/{granularity}", p =>
            {
                // ProcessPostCommand reads and parses the body itself and takes granularity from
                // the captured route parameter.
                Response res = (Response)ProcessPostCommand(p);
                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                    JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress });
                return res;
            }
            );

            // As with the GET variant, the device number is only logged; dispatch depends on
            // granularity alone.
            Post("fr/api/{sn}/{granularity}", p =>
                {
                    string devSn = p.sn;
                    JalrevexWebClient._log.Information(messageTemplate: "Операция по ККМ № {Sn}", propertyValues: new object[] { devSn });

                    if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                        JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress });
                    return (Response)ProcessPostCommand(p);

                }
            );

            /// <summary>
            ///  - WEB-Transport (2nd) - Маркировка
            /// </summary>
            Post("fr/api/{sn}/verificationMark", p =>
                {
                    // The device number is logged for tracing; the verification handler reads the
                    // marking code from the body and does not use this value.
                    string devSn = p.sn;
                    JalrevexWebClient._log.Information(messageTemplate: "Операция по ККМ № {Sn}", propertyValues: new object[] { devSn });

                    if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                        JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress });
                    // Returns the handler's task as it is; the handler checks
                    // IsInitOkVerificationModule before it reads the body, so a disabled module
                    // costs no parsing.
                    return (Task<Response>)ProcessVerificationMarkAsync(p);
                }
            );
            #endregion

            #region WEB-Transport - QR-Дисплей
            // ProcessQrDisplayPost reads granularity again from the captured parameters; the local
            // copy here is not passed on.
            Post("qrdisp/api/{granularity}", p =>
            {
                string granularity = p.granularity;

                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                    JalrevexWebClient._log.Information(messageTemplate: "Получен {Req} c: {From}", propertyValues: new object[] { Request.Url, Request.UserHostAddress });
                return (Response)ProcessQrDisplayPost(p);
            });
            #endregion
        }

        /// <summary>
        /// Derives a token from a string by swapping two pairs of characters and hashing the result
        /// with PmsMD5Hash. The positions swapped are 2 with 4 and 12 with 14, so "ABCDEFGHIJKLMNO"
        /// becomes "ABEDCFGHIJKLONM" before hashing. Inputs shorter than 15 characters return an
        /// empty string, and any exception (a null input included) is logged and also yields an
        /// empty string, so callers can treat an empty result as "no valid sign".
        /// </summary>
        public static string GenerateSign(string data)
        {
            string sign = "";
            try
            {
                // Fifteen characters is the shortest input for which index 14 exists; the
                // timestamp format that CheckSign expects, "ddMMyyHHmmssfff", is exactly 15
                // characters long.
                if (data.Length < 15)
                {
                    return "";
                }

                // The swaps write into a copy while reading from the untouched original, so each
                // pair really exchanges places instead of copying one character over the other.
                char[] chars = data.ToCharArray();
                chars[2] = data[4];
                chars[4] = data[2];
                chars[12] = data[14];
                chars[14] = data[12];
                sign = PMSDefinitions.PmsMD5Hash.GetMd5Hash(new string(chars));
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging and `sign` is still empty here, so
                // CheckSign rejects the request instead of the handler failing.
                JalrevexWebClient._log.Error(ex, "Проблема в GenerateSign({data})", data);
            }
            return sign;
        }

        // How far, in minutes, a signed request's tm may stand from this machine's clock.
        private const int SignLifetimeMinutes = 5;

        /// <summary>
        /// Accepts a request only when all three tests pass, in order: the token equals
        /// GenerateSign(tm), tm parses exactly as "ddMMyyHHmmssfff", and the parsed time lies
        /// within SignLifetimeMinutes of the local clock in either direction. Because of
        /// short-circuiting, tm is parsed only after the token matches. With the limit of 5, a tm 4
        /// minutes behind or ahead of DateTime.Now passes and one 6 minutes off fails. The
        /// comparison with the token is an ordinal, case-sensitive string match, so the token's
        /// letter case must match the hash output.
        /// </summary>
        public static bool CheckSign(string tm, string tk)
        {
            // A null or too-short tm makes this empty, and the IsNullOrEmpty test below then fails
            // the check without reaching the parse.
            string sign = GenerateSign(tm);
            DateTime signedAt;
            // Math.Abs makes the window symmetric, so a tm slightly in the future, as from a
            // client clock running ahead, is accepted on the same terms as one slightly in the
            // past.
            return !string.IsNullOrEmpty(sign) && sign.Equals(tk)
                && DateTime.TryParseExact(tm, "ddMMyyHHmmssfff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out signedAt)
                && Math.Abs((DateTime.Now - signedAt).TotalMinutes) <= SignLifetimeMinutes;
        }

        /// <summary>
        /// Writes a debug record of an outgoing RestSharp request: method, full URI built by the
        /// client, header list, and the body pretty-printed when it parses as JSON. Output goes
        /// through JalrevexWebClient._log.
        /// </summary>
        private static void LogRestRequest(RestSharp.RestClient client, RestSharp.RestRequest req, ILogger log)
        {
            Uri uri = client.BuildUri(req);
            string method = req.Method.ToString();
            string headers = "Headers скрыты!";
            // Header values whose names IsSecretHeader flags are replaced with "***", so for
            // example "Authorization: ***" is logged while "Content-Type: application/json"
            // appears in full.
            headers = string.Join(", ", req.Parameters
                .Where(p => p.Type == RestSharp.ParameterType.HttpHeader)
                .Select(p => string.Format("{0}: {1}", p.Name, IsSecretHeader(p.Name) ? "***" : p.Value)));

            // Only the first RequestBody parameter is logged; a request without one logs an empty
            // body.
            RestSharp.Parameter bodyParameter = req.Parameters.FirstOrDefault(p => p.Type == RestSharp.ParameterType.RequestBody);
            string body = "";
            if (bodyParameter != null && bodyParameter.Value != null)
            {
                try
                {
                    // Round-tripping through JsonConvert re-indents the body; any text that does
                    // not parse as JSON falls through to the catch and is logged verbatim.
                    body = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(bodyParameter.Value.ToString()), Formatting.Indented);
                }
                catch
                {
                    body = bodyParameter.Value.ToString();
                }
            }

            JalrevexWebClient._log.Debug("RestSharp Request: {Method} {Url}\nHeaders: {Headers}}", method, uri, headers);
            JalrevexWebClient._log.Debug(Environment.NewLine + body);
        }

        /// <summary>
        /// Flags a header name that contains "auth", "token" or "key" anywhere, ignoring case, so
        /// "Authorization", "X-Access-Token" and "Api-Key" all match, and so does any other name
        /// that happens to contain "key". A null name never matches.
        /// </summary>
        private static bool IsSecretHeader(string name)
        {
            return name != null
                && (name.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Debug-logs a RestSharp response as status code plus description, final URI, headers and
        /// content, re-indenting the content when it is JSON. A null response is noted and nothing
        /// else is written.
        /// </summary>
        private static void LogRestResponse(RestSharp.IRestResponse resp, ILogger log)
        {
            if (resp == null)
            {
                log?.Debug("RestSharp Response: null");
                return;
            }

            // The status is rendered as its numeric code followed by the description, for example
            // "200 OK".
            string status = ((int)resp.StatusCode).ToString() + " " + resp.StatusDescription;
            string url = resp.ResponseUri != null ? resp.ResponseUri.ToString() : "";
            string headers = string.Join(", ", resp.Headers.Select(h => string.Format("{0}: {1}", h.Name, h.Value)));
            string content = resp.Content ?? "";
            // Blank content is left as it is; non-JSON content makes the parse throw, and the
            // empty catch keeps the original text.
            if (!string.IsNullOrWhiteSpace(content))
            {
                try
                {
                    content = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(content), Formatting.Indented);
                }
                catch
                {
                }
            }

            JalrevexWebClient._log.Debug("RestSharp Response: {Status} {Url}\nHeaders: {Headers}", status, url, headers);
            JalrevexWebClient._log.Debug(Environment.NewLine + content);
        }

        /// <summary>
        /// Asks `_fr` to display its properties, using a Receipt tagged with the "showproperties"
        /// method. On success it answers with message "Ok" and the current device number; on
        /// failure or exception it answers with ResponseError carrying JobResult or the exception
        /// text. Every outcome, the failing ones included, returns HTTP 200. The parameter is never
        /// read, so callers may pass null.
        /// </summary>
        private Response ShowProperties(DynamicDictionary prm)
        {
            try
            {
                Receipt receipt = new Receipt { JalrevexMethod = "showproperties", Source = "Jalrevex" };
                JalrevexWebClient._fr.StatusInfo("Получена команда: Отобразить свойства!!!");
                // The receipt is passed by reference so the call can fill JobResult, which becomes
                // the error text below.
                if (JalrevexWebClient._fr.ShowProperties(ref receipt))
                {
                    JalrevexWebClient._fr.StatusInfo("Команда успешно выполнена!");
                    Response response = Response.AsJson(new ResponseSuccess { message = "Ok", fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK);
                    JalrevexWebClient._log.Information("{@resp}", response);
                    return response;
                }

                // JobResult goes both to the status display and to the error body.
                JalrevexWebClient._fr.StatusInfo(receipt.JobResult);
                return Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                JalrevexWebClient._log.Error(ex, "Exception in showproperties");
                return Response.AsJson(new ResponseError { desc = ex.Message }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Drives the QR display from a GET: "debug" answers "OK!" without opening the port, "api"
        /// sends the query's action to the display, and anything else gets UnknowCmd. When the
        /// configured QRDispTimeOut is positive, a background thread clears the display after that
        /// many seconds. The response is 200 with the device number on success and 502 carrying
        /// ComPort.lastRes when the port cannot be opened or the command fails.
        /// </summary>
        private Response ProcessQrDisplayGet(DynamicDictionary prm)
        {
            try
            {
                // Any clear-timer left by an earlier request is aborted first, so it cannot wipe
                // whatever this request is about to show.
                if (th != null)
                {
                    th.Abort();
                }

                // The timer is cancelled before the granularity is checked, so even a "debug" or
                // unknown command stops a pending clear.
                string granularity = (string)prm["granularity"];
                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                {
                    JalrevexWebClient._log.Debug("Получен GET запрос: {Req} c: {From}", Request.Url, Request.UserHostAddress);
                }

                // Only "api" falls through to the port work; the other two cases return at once.
                switch (granularity)
                {
                    case "debug":
                        return Response.AsJson("OK!", HttpStatusCode.OK);
                    case "api":
                        break;
                    default:
                        JalrevexWebClient._log.Information("Ошибочный код команды: {granularity} для QR-дисплея.", granularity);
                        return Response.AsJson(new UnknowCmd(), HttpStatusCode.OK);
                }

                // The action comes from the ?action= query value; when it is absent, an empty
                // string is sent to CmdDispatcher.
                string action = (string)Request.Query["action"] ?? "";
                QrDispAdapter port = new QrDispAdapter();
                // If the port does not open, `result` stays false and no timer is started, so the
                // reply is the 502 error built at the end.
                bool isPortOpen = port.InitPort(JalrevexWebClient.WebSrvConfig.QRDispPortNumber);
                bool result = false;
                if (isPortOpen)
                {
                    // ComPort.lastRes is static and is read right after the command so the log
                    // shows the outcome of this call.
                    result = port.CmdDispatcher(action, "", 0);
                    JalrevexWebClient._log.Debug("Результат отображения: {X}", ComPort.lastRes);
                    port.Close();

                    // The display is left as it is unless a positive timeout is configured; zero
                    // or a negative value means no automatic clear.
                    if (JalrevexWebClient.WebSrvConfig.QRDispTimeOut > 0)
                    {
                        // The port was closed above, so the thread reopens it before sending
                        // "clear" and closes it again. The thread is kept in the static field so
                        // the next request can abort it.
                        th = new Thread(() =>
                        {
                            // The configured value is in seconds: a QRDispTimeOut of 30 sleeps 30
                            // × 1000 = 30000 ms before clearing.
                            Thread.Sleep(JalrevexWebClient.WebSrvConfig.QRDispTimeOut * 1000);
                            port.InitPort(JalrevexWebClient.WebSrvConfig.QRDispPortNumber);
                            port.CmdDispatcher("clear", "", 0);
                            port.Close();
                        });
                        th.Start();
                    }
                }
                else
                {
                    JalrevexWebClient._log.Error("Ошибка отображения символа на QR дисплее. {X}", ComPort.lastRes);
                }

                // The reply reflects only the display command; whether the later clear succeeds is
                // never reported.
                return result
                    ? Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                    : Response.AsJson(new ResponseError { desc = "Ошибка отображения символа. " + ComPort.lastRes, code = -1 }, HttpStatusCode.BadGateway);
            }
            catch (Exception ex)
            {
                JalrevexWebClient._log.Error(ex, "Сбой при обработке команды для QR-дисплея.");
                return Response.AsJson(new ResponseError { desc = "Не удалось выполнить команду для QR-дисплея." }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Builds the Receipt shared by the report and shift commands from the query string.
        /// Missing "fio" and "inn" become empty strings, while missing "na" and "nu" are left as
        /// whatever the query conversion yields.
        /// </summary>
        private Receipt ReceiptFromQuery(string method, string hotelId)
        {
            return new Receipt
            {
                JalrevexMethod = method,
                Na = (string)Request.Query["na"],
                Nu = (string)Request.Query["nu"],
                CashierFio = Request.Query["fio"] != null ? (string)Request.Query["fio"] : "",
                CashierINN = Request.Query["inn"] != null ? (string)Request.Query["inn"] : "",
                HotelId = hotelId,
                Source = "Jalrevex"
            };
        }

        /// <summary>
        /// Logs the reply body as indented JSON so that it matches what the client receives.
        /// </summary>
        private static void LogResponseBody(object body)
        {
            string json = JsonConvert.SerializeObject(body, Formatting.Indented);
            JalrevexWebClient._log.Information("Отправляем ответ: StatusCode: OK body: " + Environment.NewLine + json);
        }

        /// <summary>
        /// Handles signed GET commands. After CheckSign accepts the query's tm and token, it
        /// switches on granularity to run reports, shift opening and closing, device information,
        /// print continuation, cancellation, OFD status, a readiness check or property display on
        /// `_fr`. Every branch answers with HTTP 200, including failures, rejected signatures,
        /// unknown commands and exceptions, so clients have to read the body to tell success from
        /// error.
        /// </summary>
        private Response ProcessGetCommand(DynamicDictionary prm)
        {
            try
            {
                if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                {
                    JalrevexWebClient._log.Debug("Получен GET запрос: {Req} c: {From}", Request.Url, Request.UserHostAddress);
                }

                string granularity = (string)prm["granularity"];
                // A missing HotelId becomes "-"; the value goes only into log lines and the
                // Receipt.
                string hotelId = (string)Request.Query["HotelId"] ?? "-";
                // tm and token are left dynamic and converted when passed to CheckSign; if either
                // is missing, the check fails or the conversion throws into the catch below, and
                // either way no command runs.
                dynamic tm = Request.Query["tm"];
                dynamic token = Request.Query["token"];

                // Every command in the switch below is signed, "showproperties" included, unlike
                // the unsigned /showproperties route.
                if (!CheckSign(tm, token))
                {
                    JalrevexWebClient._log.Warning("<HId = {hotelId}> Ошибочный формат данных", hotelId);
                    return Response.AsJson(new ResponseError { desc = "Ошибочный формат данных" }, HttpStatusCode.OK);
                }

                // Matching is exact and case-sensitive, so "printzreport" falls to the default
                // UnknowCmd reply.
                switch (granularity)
                {
                    case "printXreport":
                    case "printZreport":
                    {
                        Receipt receipt = ReceiptFromQuery(granularity, hotelId);
                        bool result;
                        // When the configured DeviceTitle equals this particular value, a Z-report
                        // request closes the shift with ShiftClose instead of calling
                        // PrintZReport, so the cashier's name from "fio" is printed; X-reports are
                        // not affected.
                        if (JalrevexWebClient.WebSrvConfig.DeviceTitle.Equals("ShtrihM") && granularity.Equals("printZreport"))
                        {
                            JalrevexWebClient._log.Debug("Заворачиваем вместо печати Z-отчета на Закрытие смены, для печати ФИО кассира!");
                            result = JalrevexWebClient._fr.ShiftClose(ref receipt);
                        }
                        else
                        {
                            // Any other device runs the report that matches the granularity.
                            result = granularity.Equals("printZreport")
                                ? JalrevexWebClient._fr.PrintZReport(ref receipt)
                                : JalrevexWebClient._fr.PrintXReport(ref receipt);
                        }

                        if (result)
                        {
                            JalrevexWebClient._log.Information("Команда {granularity} успешно выполнена!", granularity);
                        }
                        else
                        {
                            JalrevexWebClient._log.Information("Не удалось выполнить команду {granularity}. Причина: {JobResult}", granularity, receipt.JobResult);
                        }

                        // The success body carries JobResult as its message and the current device
                        // number; the failure body carries the same JobResult as desc.
                        return result
                            ? Response.AsJson(new ResponseSuccess { message = receipt.JobResult, fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
                    }
                    // ShiftOpen receives the cashier fields from ReceiptFromQuery, so the "fio"
                    // and "inn" query values take part in opening the shift.
                    case "opensession":
                    {
                        Receipt receipt = ReceiptFromQuery(granularity, hotelId);
                        return JalrevexWebClient._fr.ShiftOpen(ref receipt)
                            ? Response.AsJson(new ResponseSuccess { message = receipt.JobResult, fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
                    }
                    case "closesession":
                    {
                        Receipt receipt = ReceiptFromQuery(granularity, hotelId);
                        bool result = JalrevexWebClient._fr.ShiftClose(ref receipt);
                        JalrevexWebClient._log.Debug("Получен результат: {FrRes}  {Result}", result, receipt.JobResult);
                        return result
                            ? Response.AsJson(new ResponseSuccess { message = receipt.JobResult, fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
                    }
                    // On success the reply lists every configured device number in devnum,
                    // together with the information GetDeviceInfo wrote into kkmInfo.
                    case "deviceinfo":
                    {
                        Receipt receipt = ReceiptFromQuery(granularity, hotelId);
                        ResponseDeviceInfo deviceInfo = new ResponseDeviceInfo();
                        KKMInfo kkmInfo = new KKMInfo();
                        // Both the receipt and kkmInfo are passed by reference; the call fills
                        // kkmInfo on success and JobResult on failure.
                        if (JalrevexWebClient._fr.GetDeviceInfo(ref receipt, ref kkmInfo))
                        {
                            deviceInfo.devnum = JalrevexWebClient.WebSrvConfig.DevNums;
                            deviceInfo.curkkminfo = kkmInfo;
                            Response response = Response.AsJson(deviceInfo, HttpStatusCode.OK);
                            LogResponseBody(deviceInfo);
                            return response;
                        }

                        ResponseError error = new ResponseError { desc = receipt.JobResult };
                        Response errorResponse = Response.AsJson(error, HttpStatusCode.OK);
                        JalrevexWebClient._log.Information("Отправляем ответ: StatusCode: OK body: {C}{X}", Environment.NewLine, JsonConvert.SerializeObject(error, Formatting.Indented));
                        return errorResponse;
                    }
                    // Builds a bare Receipt, with no cashier fields and no na/nu, for print
                    // continuation and cancellation, since neither reads those query values here.
                    case "continueprint":
                    {
                        Receipt receipt = new Receipt { HotelId = hotelId, JalrevexMethod = granularity, Source = "Jalrevex" };
                        return JalrevexWebClient._fr.ContinuePrint(ref receipt)
                            ? Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
                    }
                    case "admincancelcheck":
                    {
                        Receipt receipt = new Receipt { HotelId = hotelId, JalrevexMethod = granularity, Source = "Jalrevex" };
                        return JalrevexWebClient._fr.AdminCancelCheck(ref receipt)
                            ? Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
                    }
                    // The success reply is a ResponseDeviceInfo whose only field set is message,
                    // filled from JobResult.
                    case "printofdstatus":
                    {
                        Receipt receipt = new Receipt
                        {
                            HotelId = hotelId,
                            Na = (string)Request.Query["na"],
                            Nu = (string)Request.Query["nu"],
                            JalrevexMethod = granularity,
                            Source = "Jalrevex"
                        };
                        ResponseDeviceInfo deviceInfo = new ResponseDeviceInfo();
                        bool result = JalrevexWebClient._fr.PrintOfdStatus(ref receipt);
                        if (result)
                        {
                            deviceInfo.message = receipt.JobResult;
                        }

                        // On failure, the deviceInfo built above is discarded and the error
                        // carries JobResult.
                        return result
                            ? Response.AsJson(deviceInfo, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
                    }
                    // The second argument of IsReady is passed as false; on success JobResult
                    // becomes the message, and both outcomes have their bodies logged.
                    case "isready":
                    {
                        Receipt receipt = new Receipt
                        {
                            HotelId = hotelId,
                            Na = (string)Request.Query["na"],
                            Nu = (string)Request.Query["nu"],
                            JalrevexMethod = granularity,
                            Source = "Jalrevex"
                        };
                        ResponseDeviceInfo deviceInfo = new ResponseDeviceInfo();
                        if (JalrevexWebClient._fr.IsReady(ref receipt, false))
                        {
                            deviceInfo.message = receipt.JobResult;
                            Response response = Response.AsJson(deviceInfo, HttpStatusCode.OK);
                            LogResponseBody(deviceInfo);
                            return response;
                        }

                        ResponseError error = new ResponseError { desc = receipt.JobResult };
                        Response errorResponse = Response.AsJson(error, HttpStatusCode.OK);
                        JalrevexWebClient._log.Information("Отправляем ответ: StatusCode: OK body: {C}{X}", Environment.NewLine, JsonConvert.SerializeObject(error, Formatting.Indented));
                        return errorResponse;
                    }
                    // The signature has already been checked above, so this form of showproperties
                    // needs a valid tm/token pair.
                    case "showproperties":
                        if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
                        {
                            JalrevexWebClient._log.Information("Получен {Req}", Request.Url);
                        }
                        // ShowProperties ignores its argument, so passing null is accepted.
                        return ShowProperties(null);
                    // Unknown granularities are logged with the hotel id and answered with
                    // UnknowCmd, still with HTTP 200.
                    default:
                        JalrevexWebClient._log.Information("<HId = {hotelId}> Не обрабатываем код команды: {granularity}", hotelId, granularity);
                        return Response.AsJson(new UnknowCmd(), HttpStatusCode.OK);
                }
            }
            catch (Exception ex)
            {
                // Any exception, a failed signature conversion included, is reported as its
                // message in a 200 error body.
                JalrevexWebClient._log.Error(ex, "GET Exception!");
                return Response.AsJson(new ResponseError { desc = ex.Message }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Reads the whole request body into a buffer sized from the stream's Length and decodes it
        /// as UTF-8; the read starts wherever the stream is currently positioned.
        /// </summary>
        private string ReadRequestBody()
        {
            Stream body = Request.Body;
            // Length is cast to int, so the buffer size is taken directly from the stream length
            // that Nancy reports.
            int length = (int)body.Length;
            byte[] buffer = new byte[length];
            body.Read(buffer, 0, length);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Logs the request body as indented JSON when logging is on. JToken.Parse throws on a body
        /// that is not JSON, and that exception reaches the caller's catch, so with logging on a
        /// non-JSON body fails here, before the caller's own parse.
        /// </summary>
        private static void LogRequestBody(string body)
        {
            // With logging off the body is not parsed here at all; the caller's JObject.Parse is
            // then the first parse.
            if (JalrevexWebClient.WebSrvConfig.LogOnCode.Equals("007"))
            {
                string pretty = JToken.Parse(body).ToString(Formatting.Indented);
                JalrevexWebClient._log.Debug(Environment.NewLine + pretty);
                JalrevexWebClient._log.Debug("");
            }
        }

        /// <summary>
        /// Handles QR display POSTs. Only "generate" is accepted: it takes the payment link from
        /// the body's "ref" field, opens the configured port and sends "qrpay" with that link. A
        /// missing or empty link, a port that does not open or a failed display give 502; an
        /// unknown granularity gives 404; exceptions give 200 with the message.
        /// </summary>
        private Response ProcessQrDisplayPost(DynamicDictionary pr)
        {
            try
            {
                string granularity = (string)pr["granularity"];
                string body = ReadRequestBody();
                LogRequestBody(body);

                // The body has to be a JSON object even when granularity is not "generate",
                // because it is parsed before the granularity test.
                JObject json = JObject.Parse(body);
                // The comparison is exact and case-sensitive.
                if (granularity == "generate")
                {
                    // A missing "ref" gives null and an empty one gives "", and both lead to the
                    // "empty link" error below.
                    string paymentLink = (string)json["ref"];
                    if (!string.IsNullOrEmpty(paymentLink))
                    {
                        bool result;
                        QrDispAdapter adapter = new QrDispAdapter();
                        // The port is closed only when it was opened; on the failure branch the
                        // method returns before any display command is sent.
                        if (adapter.InitPort(JalrevexWebClient.WebSrvConfig.QRDispPortNumber))
                        {
                            result = adapter.CmdDispatcher("qrpay", paymentLink, 0);
                            adapter.Close();
                        }
                        else
                        {
                            JalrevexWebClient._log.Error("Ошибка отображения QR-кода. {X}", ComPort.lastRes);
                            return Response.AsJson(new ResponseError { desc = "Ошибка отображения QR-кода. " + ComPort.lastRes, code = -1 }, HttpStatusCode.BadGateway);
                        }

                        // The port is already closed at this point; only the dispatcher result
                        // decides the reply.
                        if (result)
                        {
                            JalrevexWebClient._log.Information("Успешный вывод QR-кода на дисплей.");
                            return Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK);
                        }

                        JalrevexWebClient._log.Error("Не удалось отобразить QR-код. Причина: {X}", ComPort.lastRes);
                        return Response.AsJson(new ResponseError { desc = "Не удалось отобразить QR-код. Причина: " + ComPort.lastRes, code = -1 }, HttpStatusCode.BadGateway);
                    }

                    // Reached when "ref" is empty or absent.
                    return Response.AsJson(new ResponseError { desc = "Платежная ссылка - пустая!", code = -1 }, HttpStatusCode.BadGateway);
                }

                // 404 is used only for an unknown QR granularity; every other failure in this
                // method is a 502 or a 200.
                return Response.AsJson(new ResponseError { desc = "Ошибочный код команды: " + granularity + " для отображения QR-кода", code = -1 }, HttpStatusCode.NotFound);
            }
            catch (Exception ex)
            {
                JalrevexWebClient._log.Error(ex, "Сбой при отображении QR-кода.");
                return Response.AsJson(new ResponseError { desc = ex.Message }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Handles signed POST commands whose body is a JSON object. It pulls tm, token and a few
        /// loose fields from the body, checks the signature, deserializes the whole body into a
        /// Receipt, applies the internet-payment tag check, and then switches on granularity to
        /// sell, refund, validate a mark, handle cash, correct, print documents or run an HMA test.
        /// Every case either returns directly or sets `response`, which is returned after the
        /// switch. Apart from validateMark's 406 on failure, every outcome, rejections and
        /// exceptions included, returns HTTP 200.
        /// </summary>
        private Response ProcessPostCommand(DynamicDictionary pr)
        {
            try
            {
                string granularity = (string)pr["granularity"];
                string body = ReadRequestBody();
                LogRequestBody(body);

                // A body that is not a JSON object throws here, and the catch turns it into a 200
                // error before any signature check.
                JObject json = JObject.Parse(body);
                // HotelId comes from the query string even for POST; when it is absent, "-" is
                // used in logs and in the cash receipts.
                string hotelId = (string)Request.Query["HotelId"] ?? "-";
                string tm = (string)json["tm"];
                string token = (string)json["token"];
                JToken totalSum = json["totalsum"];
                string na = (string)json["na"];
                string nu = (string)json["nu"];
                // The body's "cheque" value, when non-empty, becomes the consumer address; only
                // the authcheque branch reads it.
                string consumerAddress = "";
                string cheque = (string)json["cheque"];
                if (cheque?.Length > 0)
                {
                    consumerAddress = cheque;
                }

                // A positive fiscalDocumentNumber overrides whatever the Receipt deserialization
                // produced. A value that cannot be cast to int throws into the catch.
                int fiscalDocumentNumber = 0;
                if (json["fiscalDocumentNumber"] != null)
                {
                    fiscalDocumentNumber = (int)json["fiscalDocumentNumber"];
                }

                // POST signatures come from the JSON body, not from the query string as in the GET
                // handler.
                if (!CheckSign(tm, token))
                {
                    JalrevexWebClient._log.Warning("<HId = {0}> Ошибочный формат данных", hotelId);
                    return Response.AsJson(new ResponseError { desc = "Ошибочный формат данных" }, HttpStatusCode.OK);
                }

                // The whole body maps onto Receipt; Source and JalrevexMethod are then
                // overwritten, so body values for those fields are ignored.
                Receipt receipt = JsonConvert.DeserializeObject<Receipt>(body);
                receipt.Source = "Jalrevex";
                receipt.JalrevexMethod = granularity;
                // A zero or missing fiscalDocumentNumber leaves the deserialized FiscalDocNumber
                // as it is.
                if (fiscalDocumentNumber > 0)
                {
                    receipt.FiscalDocNumber = fiscalDocumentNumber;
                }
                JalrevexWebClient._log.Information("{@ds}", receipt);

                Response response = null;
                bool result;

                // For internet sales only the four receipt-forming granularities are checked; the
                // cash, print and validation commands pass through even when Internet is true.
                if (receipt.Internet
                    && (granularity.Equals("payment") || granularity.Equals("fullPayment") || granularity.Equals("refund") || granularity.Equals("correction")))
                {
                    // Both PaymentsPlace and ConsumerAddress must be non-empty; either one missing
                    // rejects the request before any device call, and the log lines record both
                    // values so the caller can see which was absent.
                    if (string.IsNullOrEmpty(receipt.PaymentsPlace) || string.IsNullOrEmpty(receipt.ConsumerAddress))
                    {
                        receipt.JobResult = "Это оплата через интернет, при этом не указан обязательный тег: место расчетов, телефон гостя или почта.";
                        JalrevexWebClient._log.Warning(receipt.JobResult);
                        JalrevexWebClient._log.Warning("(Тег 1008) Телефон или элетронный адрес покупателя: [{X}]", receipt.ConsumerAddress);
                        JalrevexWebClient._log.Warning("(Тег 1187) Место расчетов: [{Y}]", receipt.PaymentsPlace);
                        return Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
                    }
                }

                switch (granularity)
                {
                    // "payment" and "fullPayment" share one path; the difference between them is
                    // left to the Receipt fields that came from the body.
                    case "payment":
                    case "fullPayment":
                        // The PaymentMethod comparisons are ordinal and case-sensitive;
                        // "finalsettlement" only sets the closing payment type and then continues
                        // down the normal sale path.
                        if (receipt.PaymentMethod != null && receipt.PaymentMethod.Equals("finalsettlement"))
                        {
                            receipt.TypeClosePayment = (int)PMSDefinitions.PaymentTypePms.ГашениеАвансаИлиПредоплаты100;
                        }

                        // ConnectedRNM is filled before either branch, so Advance and PaymentSNO
                        // both receive it.
                        receipt.ConnectedRNM = JalrevexWebClient._fr.GetConnectedRNM();

                        // "advance" goes to Advance and skips the marking-code verification below.
                        if (receipt.PaymentMethod != null && receipt.PaymentMethod.Equals("advance"))
                        {
                            result = JalrevexWebClient._fr.Advance(ref receipt);
                        }
                        else
                        {
                            // Marking codes are verified only when the verification module
                            // initialized and the receipt has items; otherwise PaymentSNO runs
                            // without this step.
                            if (IsInitOkVerificationModule && receipt.Items != null)
                            {
                                // Items whose MarkingCodeType is 0 or less are treated as unmarked
                                // and are not sent for verification.
                                List<ReceiptData> markedItems = receipt.Items.Where(rc => rc.MarkingCodeType > 0).ToList();
                                // Items are verified one after another, each call blocking this
                                // request thread until it completes, and the first denial ends the
                                // request, so no receipt is formed when any marked item fails.
                                foreach (ReceiptData item in markedItems)
                                {
                                    (bool allowed, string uuid) = VerifyMarkingCodeAsync(item).GetAwaiter().GetResult();
                                    // Only on approval is the second tuple value used, and then it
                                    // is a UUID; on denial it may hold an error message, which is
                                    // not used here.
                                    if (allowed)
                                    {
                                        item.MarkingCodeUUID = uuid;
                                    }
                                    else
                                    {
                                        // The error names the item that failed; UUIDs already set
                                        // on earlier items are discarded along with the receipt.
                                        ResponseError markError = new ResponseError { desc = "Для " + item.Item + " - Продажа запрещена или ошибочный код маркировки! Чек не будет сформирован!" };
                                        return Response.AsJson(markError, HttpStatusCode.OK);
                                    }
                                }
                            }

                            // Reached only when every marked item was approved or verification did
                            // not apply.
                            result = JalrevexWebClient._fr.PaymentSNO(ref receipt);
                        }

                        if (result)
                        {
                            ResponseFiscalDataSuccess success = new ResponseFiscalDataSuccess
                            {
                                fd = receipt.FiscalDocNumber,
                                fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum,
                                fpd = receipt.DocumentFiscalSign,
                                fdt = receipt.DocumentDateTime
                            };
                            // Only under this configuration flag is the receipt's Payload copied
                            // into fiscalReceiptInfo, and only when it is a string; any other
                            // Payload type is left out.
                            if (JalrevexWebClient.WebSrvConfig.UseWebKassa)
                            {
                                string fiscalReceiptInfo = receipt.Payload as string;
                                if (fiscalReceiptInfo != null)
                                {
                                    success.fiscalReceiptInfo = fiscalReceiptInfo;
                                }
                            }
                            response = Response.AsJson(success, HttpStatusCode.OK);
                            JalrevexWebClient._log.Information("Отправляем ответ: StatusCode: {StatusCode} desc: {@res} fd: {N}", response.StatusCode, success, receipt.FiscalDocNumber);
                        }
                        else
                        {
                            ResponseError error = new ResponseError { desc = receipt.JobResult };
                            response = Response.AsJson(error, HttpStatusCode.OK);
                            JalrevexWebClient._log.Information("Отправляем ответ: StatusCode: {StatusCode} desc: {@respError}", response.StatusCode, error);
                        }
                        break;

                    // Refunds run no marking-code verification; the internet-tag check above has
                    // already been applied to them.
                    case "refund":
                        result = JalrevexWebClient._fr.RefundSNO(ref receipt);
                        if (result)
                        {
                            ResponseFiscalDataSuccess success = new ResponseFiscalDataSuccess
                            {
                                fd = receipt.FiscalDocNumber,
                                fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum,
                                fpd = receipt.DocumentFiscalSign,
                                fdt = receipt.DocumentDateTime
                            };
                            response = Response.AsJson(success, HttpStatusCode.OK);
                            JalrevexWebClient._log.Information("Отправляем ответ: StatusCode: {StatusCode} desc: {@res} fd: {N}", response.StatusCode, success, receipt.FiscalDocNumber);
                        }
                        else
                        {
                            ResponseError error = new ResponseError { desc = receipt.JobResult };
                            response = Response.AsJson(error, HttpStatusCode.OK);
                            JalrevexWebClient._log.Information("Отправляем ответ: StatusCode: {StatusCode} desc: {@respError}", response.StatusCode, error);
                        }
                        break;

                    // markValidateResult is true only when ResultCode equals 15; any other code
                    // still gives a successful reply carrying that code and its description, with
                    // the flag false.
                    case "validateMark":
                        result = JalrevexWebClient._fr.MarkingCodePreValidate(ref receipt);
                        if (result)
                        {
                            // The reply carries ResultCode and JobResult exactly as the validation
                            // call left them on the receipt.
                            ValidateMarkResponse validation = new ValidateMarkResponse
                            {
                                markStatus = receipt.ResultCode,
                                markStatusDescription = receipt.JobResult,
                                markValidateResult = receipt.ResultCode == 15
                            };
                            response = Response.AsJson(validation, HttpStatusCode.OK);
                            JalrevexWebClient._log.Information("Отправили ответ: StatusCode: {StatusCode}", response.StatusCode);
                            JalrevexWebClient._log.Information("Итоговый результат:");
                            JalrevexWebClient._log.Information(" {@res}", validation);
                        }
                        else
                        {
                            ResponseError error = new ResponseError { desc = receipt.JobResult };
                            // This is the only branch in the method that answers a failure with
                            // something other than HTTP 200; here it is 406 NotAcceptable.
                            response = Response.AsJson(error, HttpStatusCode.NotAcceptable);
                            JalrevexWebClient._log.Information("Отправляем ответ: StatusCode: {StatusCode} desc: {@respError}", response.StatusCode, error);
                        }
                        break;

                    // The drawer and cash commands build a fresh Receipt from the loose body
                    // fields rather than using the deserialized one; a missing "totalsum" gives a
                    // null token, which Convert.ToDecimal turns into 0.
                    case "opendrawer":
                    {
                        // Convert.ToDecimal reads the token as a number, so "totalsum": 1500.50
                        // becomes 1500.50m; a value that is not numeric throws into the catch.
                        Receipt drawerReceipt = new Receipt { Na = na, Nu = nu, HotelId = hotelId, TotalSum = Convert.ToDecimal(totalSum) };
                        result = JalrevexWebClient._fr.OpenDrawer(ref drawerReceipt);
                        response = result
                            ? Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = drawerReceipt.JobResult }, HttpStatusCode.OK);
                        break;
                    }

                    // Works like opendrawer, with the amount passed to CashIn.
                    case "cashincome":
                    {
                        Receipt cashReceipt = new Receipt { Na = na, Nu = nu, HotelId = hotelId, TotalSum = Convert.ToDecimal(totalSum) };
                        result = JalrevexWebClient._fr.CashIn(ref cashReceipt);
                        response = result
                            ? Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = cashReceipt.JobResult }, HttpStatusCode.OK);
                        break;
                    }

                    // Works like cashincome, with the amount passed to CashOut.
                    case "cashoutcome":
                    {
                        Receipt cashReceipt = new Receipt { Na = na, Nu = nu, HotelId = hotelId, TotalSum = Convert.ToDecimal(totalSum) };
                        result = JalrevexWebClient._fr.CashOut(ref cashReceipt);
                        response = result
                            ? Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = cashReceipt.JobResult }, HttpStatusCode.OK);
                        break;
                    }

                    // A correction goes ahead even when its base date is missing or unreadable;
                    // the failure is only logged and dtCorrectionBaseDate keeps its default.
                    case "correction":
                        DateTime correctionBaseDate;
                        // DateTime.TryParse uses the current culture, so the accepted date formats
                        // depend on the host's regional settings.
                        if (!DateTime.TryParse(receipt.CorrectionBaseDate, out correctionBaseDate))
                        {
                            JalrevexWebClient._log.Warning("Не удалось определить дату документа основания на коррекцию в {CorrectionBaseDate}", receipt.CorrectionBaseDate);
                        }
                        else
                        {
                            receipt.dtCorrectionBaseDate = correctionBaseDate;
                        }

                        // The success reply includes the fiscal document number in fd, in addition
                        // to the device number.
                        result = JalrevexWebClient._fr.CorrectionCheck(ref receipt);
                        response = result
                            ? Response.AsJson(new ResponseSuccess { fd = receipt.FiscalDocNumber, fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = receipt.JobResult }, HttpStatusCode.OK);
                        break;

                    // The POST form ignores the deserialized receipt and sends a Receipt carrying
                    // only the continue-print operation code.
                    case "continueprint":
                    {
                        // Unlike the GET continueprint, this receipt carries no HotelId or method
                        // name.
                        Receipt continueReceipt = new Receipt { OperationCode = PMSDefinitions.FpCmdCode.fpcsContinuePrint };
                        result = JalrevexWebClient._fr.ContinuePrint(ref continueReceipt);
                        response = result
                            ? Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = continueReceipt.JobResult }, HttpStatusCode.OK);
                        break;
                    }

                    // Prints an authorization receipt under a fixed cashier name, using na, nu and
                    // the consumer address taken from "cheque".
                    case "authcheque":
                    {
                        // Built fresh, like the cash receipts, so other fields of the deserialized
                        // body are not used.
                        Receipt authReceipt = new Receipt
                        {
                            OperationCode = PMSDefinitions.FpCmdCode.fpscAuthCheck,
                            CashierFio = "Сист.Администратор",
                            Na = na,
                            Nu = nu,
                            ConsumerAddress = consumerAddress
                        };
                        result = JalrevexWebClient._fr.PrintReceipt(ref authReceipt);
                        if (result)
                        {
                            ResponseSuccess success = new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum };
                            response = Response.AsJson(success, HttpStatusCode.OK);
                            LogResponseBody(success);
                        }
                        else
                        {
                            ResponseError error = new ResponseError { desc = authReceipt.JobResult };
                            response = Response.AsJson(error, HttpStatusCode.OK);
                            LogResponseBody(error);
                        }
                        break;
                    }

                    // The same deserialized receipt is used, with the raw request text attached as
                    // the native command.
                    case "nonFiscalDocument":
                        // The full original JSON text, tm and token included, is handed to the
                        // device call as it arrived.
                        receipt.FrNativeCommand = body;
                        result = JalrevexWebClient._fr.PrintNonFiscalDocument(ref receipt);
                        if (result)
                        {
                            ResponseSuccess success = new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum };
                            response = Response.AsJson(success, HttpStatusCode.OK);
                            LogResponseBody(success);
                        }
                        else
                        {
                            ResponseError error = new ResponseError { desc = receipt.JobResult };
                            response = Response.AsJson(error, HttpStatusCode.OK);
                            LogResponseBody(error);
                        }
                        break;

                    // Success returns the fiscal document number, fiscal sign and document time
                    // that the call wrote back into the receipt.
                    case "printFnDocument":
                        result = JalrevexWebClient._fr.PrintFnDocument(ref receipt);
                        if (result)
                        {
                            ResponseFiscalDataSuccess success = new ResponseFiscalDataSuccess
                            {
                                fd = receipt.FiscalDocNumber,
                                fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum,
                                fpd = receipt.DocumentFiscalSign,
                                fdt = receipt.DocumentDateTime
                            };
                            response = Response.AsJson(success, HttpStatusCode.OK);
                            LogResponseBody(success);
                        }
                        else
                        {
                            ResponseError error = new ResponseError { desc = receipt.JobResult };
                            response = Response.AsJson(error, HttpStatusCode.OK);
                            LogResponseBody(error);
                        }
                        break;

                    // Uses the same reply shape as printFnDocument, filled from the receipt after
                    // the copy is printed.
                    case "printLastReceiptCopy":
                        result = JalrevexWebClient._fr.PrintLastReceiptCopy(ref receipt);
                        if (result)
                        {
                            ResponseFiscalDataSuccess success = new ResponseFiscalDataSuccess
                            {
                                fd = receipt.FiscalDocNumber,
                                fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum,
                                fpd = receipt.DocumentFiscalSign,
                                fdt = receipt.DocumentDateTime
                            };
                            response = Response.AsJson(success, HttpStatusCode.OK);
                            LogResponseBody(success);
                        }
                        else
                        {
                            ResponseError error = new ResponseError { desc = receipt.JobResult };
                            response = Response.AsJson(error, HttpStatusCode.OK);
                            LogResponseBody(error);
                        }
                        break;

                    // HmaProxy gets references to the shared static `_fr`, logger and
                    // configuration, and receives the raw body; a failure is reported with a fixed
                    // message rather than with a JobResult.
                    case "testhma":
                        HmaProxy hmaProxy = new HmaProxy(ref JalrevexWebClient._fr, ref JalrevexWebClient._log, ref JalrevexWebClient.WebSrvConfig);
                        result = hmaProxy.PostHmaTest(body);
                        response = result
                            ? Response.AsJson(new ResponseSuccess { fr_num = JalrevexWebClient.WebSrvConfig.CurrDevNum }, HttpStatusCode.OK)
                            : Response.AsJson(new ResponseError { desc = "Не удалось выполнить тестовый запрос HMA" }, HttpStatusCode.OK);
                        break;

                    // Unknown POST commands return UnknowCmd with HTTP 200 after the signature and
                    // internet-tag checks have passed.
                    default:
                        JalrevexWebClient._log.Information("<HId = {HotelId}> Не обрабатываем код команды: {Granularity}", hotelId, granularity);
                        return Response.AsJson(new UnknowCmd(), HttpStatusCode.OK);
                }

                // Every case that reaches this line has set `response` in both its success and
                // failure branches.
                return response;
            }
            catch (Exception ex)
            {
                JalrevexWebClient._log.Error(ex, "POST Exception");
                return Response.AsJson(new ResponseError { desc = ex.Message }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Checks one marked item against the verification service. SetGSInMarkingCode first
        /// normalizes the code for its MarkingCodeType and reports whether the code is well formed;
        /// a malformed code returns false with a message, without calling the service. Otherwise
        /// the tuple is the service's Allowed flag and UUID. Exceptions are logged and also become
        /// false with a message, so the second value is a UUID only when the first is true.
        /// </summary>
        private async Task<(bool, string)> VerifyMarkingCodeAsync(ReceiptData item)
        {
            try
            {
                bool isValid = false;
                // The item's numeric MarkingCodeType is cast straight to the enum, and the
                // rewritten code is what gets sent to the service.
                string markingCode = IFiscalPrinter.SetGSInMarkingCode(item.MarkingCode, (MarkingCodeType)item.MarkingCodeType, out isValid);
                // Invalid codes are rejected here, so the service is never asked about them.
                if (!isValid)
                {
                    return (false, "У " + item.Item + " ошибочный код маркировки!");
                }

                // Verification is keyed by the static IFiscalPrinter.frSn together with the
                // normalized code.
                VerificationMCResult verification = await _verificationMarkingCodeMode.VerificationMarkingCode(IFiscalPrinter.frSn, markingCode);
                JalrevexWebClient._log.Debug("Результат верификации кодам маркировки (Разрешительный режим): {@verifRes}", verification);
                // The service result is passed through as it is; its Description is logged with
                // the result but not returned to the caller.
                return (verification.Allowed, verification.UUID);
            }
            catch (Exception ex)
            {
                JalrevexWebClient._log.Error(ex, "Сбой верификации кода маркировки при формировании чека!");
                return (false, "Сбой верификации кода маркировки при формировании чека!");
            }
        }

        /// <summary>
        /// Answers a standalone marking-code check for the first item in the body. It refuses at
        /// once when the verification module is not initialized, then requires a valid tm/token
        /// pair from the body, normalizes the code, asks the service and replies with allowed,
        /// description and uuid. A malformed or missing code gives an error body; every reply,
        /// errors and exceptions included, is HTTP 200.
        /// </summary>
        private async Task<Response> ProcessVerificationMarkAsync(DynamicDictionary pr)
        {
            Response response = null;
            // This test comes before the body is read, so a request sent while the mode is off is
            // answered without parsing.
            if (!IsInitOkVerificationModule)
            {
                ResponseError notActive = new ResponseError { desc = "Поступил запрос на верификацию кода маркировки, но в модуле кассы не активирован Разрешительный режим !" };
                response = Response.AsJson(notActive, HttpStatusCode.OK);
                return response;
            }

            try
            {
                string body = ReadRequestBody();
                LogRequestBody(body);

                // The body must be a JSON object; anything else throws into the catch below.
                JObject json = JObject.Parse(body);
                string hotelId = (string)Request.Query["HotelId"] ?? "-";
                string tm = (string)json["tm"];
                string token = (string)json["token"];

                // Uses the same body-based signature check as ProcessPostCommand.
                if (!CheckSign(tm, token))
                {
                    JalrevexWebClient._log.Warning("<HId = {0}> Ошибочный формат данных", hotelId);
                    return Response.AsJson(new ResponseError { desc = "Ошибочный формат данных" }, HttpStatusCode.OK);
                }

                // The body is mapped onto Receipt only so that the first item's marking fields can
                // be read from it.
                Receipt receipt = JsonConvert.DeserializeObject<Receipt>(body);
                receipt.Source = "Jalrevex";
                // Only Items[0] is checked; a body with a null or empty Items array throws here
                // and is answered by the catch with the exception message.
                MarkingCodeType markingCodeType = (MarkingCodeType)receipt.Items[0].MarkingCodeType;
                string markingCode = receipt.Items[0].MarkingCode;

                // A null or empty code skips the service and falls through to the "code missing"
                // error.
                if (!string.IsNullOrEmpty(markingCode))
                {
                    bool isValid = false;
                    // Same normalization as in VerifyMarkingCodeAsync; an invalid code gets a
                    // format error and the service is not called.
                    string preparedCode = IFiscalPrinter.SetGSInMarkingCode(markingCode, markingCodeType, out isValid);
                    if (!isValid)
                    {
                        ResponseError formatError = new ResponseError { desc = "Ошибочный формат кода маркировки!" };
                        return Response.AsJson(formatError, HttpStatusCode.OK);
                    }

                    // Awaited rather than blocked on, unlike the per-item checks in the payment
                    // path.
                    VerificationMCResult verification = await _verificationMarkingCodeMode.VerificationMarkingCode(IFiscalPrinter.frSn, preparedCode);
                    JalrevexWebClient._log.Debug("Результат верификации кодам маркировки (Разрешительный режим): {@verifRes}", verification);
                    // Unlike the payment path, the service's Description is passed back to the
                    // caller here.
                    VerificationResponse verificationResponse = new VerificationResponse
                    {
                        allowed = verification.Allowed,
                        description = verification.Description,
                        uuid = verification.UUID
                    };
                    JalrevexWebClient._log.Debug("Отправляем ответ: StatusCode: OK body: {@respV}", verificationResponse);
                    return Response.AsJson(verificationResponse, HttpStatusCode.OK);
                }

                // Reached only when the first item has no marking code; the reply is stored and
                // returned after the try block.
                ResponseError noCode = new ResponseError { desc = "Поступил запрос на верификацию кода маркировки, но отсутвует сам код!" };
                response = Response.AsJson(noCode, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                JalrevexWebClient._log.Error(ex, "Сбой при обработке метода верификации кода маркировки!");
                return Response.AsJson(new ResponseError { desc = ex.Message }, HttpStatusCode.OK);
            }

            // On this line `response` holds the "code missing" error, the only path through the
            // try block that does not return early.
            return response;
        }
    }
}
