// A stand-in replacement for Nancy 2.x (Response, HttpStatusCode, AsJson, WithHeader), for running here.
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Nancy
{
    /// <summary>
    /// Six codes only; Nancy's HttpStatusCode lists the standard HTTP status codes.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        NotFound = 404,
        MethodNotAllowed = 405,
        NotAcceptable = 406,
        InternalServerError = 500,
        BadGateway = 502
    }

    public class Response
    {
        /// <summary>
        /// ContentType stays null here, whereas Nancy's Response starts it as text/html.
        /// </summary>
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            Headers = new Dictionary<string, string>();
        }

        public HttpStatusCode StatusCode { get; set; }
        public string ContentType { get; set; }
        public IDictionary<string, string> Headers { get; }

        /// <summary>The body, written to the client as is.</summary>
        internal byte[] Contents = new byte[0];

        internal static Response Text(string text, HttpStatusCode status)
        {
            return new Response { StatusCode = status, ContentType = "text/plain; charset=utf-8", Contents = Encoding.UTF8.GetBytes(text ?? "") };
        }
    }

    public interface IResponseFormatter
    {
    }

    internal class ResponseFormatter : IResponseFormatter
    {
    }

    public static class FormatterExtensions
    {
        // Names camelCased, nulls kept, enums as numbers: Nancy's JSON defaults.
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        public static Response AsJson<TModel>(this IResponseFormatter formatter, TModel model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return new Response
            {
                StatusCode = statusCode,
                ContentType = "application/json; charset=utf-8",
                Contents = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model, Settings))
            };
        }
    }

    public static class ResponseExtensions
    {
        public static Response WithHeader(this Response response, string header, string value)
        {
            response.Headers[header] = value;
            return response;
        }
    }
}
