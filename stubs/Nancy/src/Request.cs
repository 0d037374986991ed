// A stand-in replacement for Nancy 2.x (Request, Url, NancyContext), for running here.
using System.IO;

namespace Nancy
{
    public class Request
    {
        public Url Url { get; internal set; }
        public string UserHostAddress { get; internal set; }
        public dynamic Query { get; internal set; }
        public Stream Body { get; internal set; }
    }

    /// <summary>
    /// Only the text here; Nancy's Url also parses scheme, host, path and query.
    /// </summary>
    public class Url
    {
        private readonly string _url;

        internal Url(string url)
        {
            _url = url;
        }

        public override string ToString()
        {
            return _url;
        }
    }

    public class NancyContext
    {
        public Response Response { get; set; }
    }
}
