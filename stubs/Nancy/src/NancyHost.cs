// A stand-in replacement for Nancy 2.x self-hosting (NancyHost), for running here, on HttpListener.
// Start finds the bootstrapper subclass and every NancyModule subclass in the loaded assemblies,
// builds each module once to learn its routes, and then serves each request with a new module.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy.Hosting.Self
{
    /// <summary>
    /// Unlike Nancy's NancyHost, this class does not implement IDisposable, so it cannot go in a
    /// using block; call Stop to end listening.
    /// </summary>
    public class NancyHost
    {
        private readonly Uri[] _baseUris;
        private HttpListener _listener;
        private DefaultNancyBootstrapper _bootstrapper;
        private readonly TinyIoc.TinyIoCContainer _container = new TinyIoc.TinyIoCContainer();
        private readonly List<HostRoute> _routes = new List<HostRoute>();

        private class HostRoute
        {
            public Type Module;
            public int Index;
            public Route Route;
        }

        public NancyHost(params Uri[] baseUris)
        {
            _baseUris = baseUris;
        }

        public void Start()
        {
            var types = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsClass && !t.IsAbstract)
                .ToList();

            Type bootstrapperType = types.FirstOrDefault(t => t.IsSubclassOf(typeof(DefaultNancyBootstrapper))) ?? typeof(DefaultNancyBootstrapper);
            _bootstrapper = (DefaultNancyBootstrapper)Activator.CreateInstance(bootstrapperType);
            _bootstrapper.StartApplication(_container);

            _routes.Clear();
            // Only modules with a parameterless constructor are picked up, and each is built with
            // Activator; Nancy itself resolves modules through its container, so modules with
            // constructor dependencies work there but are silently skipped here.
            foreach (Type moduleType in types.Where(t => t.IsSubclassOf(typeof(NancyModule)) && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var module = (NancyModule)Activator.CreateInstance(moduleType);
                for (int i = 0; i < module.Routes.Count; i++)
                    _routes.Add(new HostRoute { Module = moduleType, Index = i, Route = module.Routes[i] });
            }

            _listener = new HttpListener();
            foreach (Uri uri in _baseUris)
            {
                // Like Nancy's RewriteLocalhost: localhost listens on every address.
                string host = uri.Host == "localhost" ? "+" : uri.Host;
                string path = uri.AbsolutePath.EndsWith("/") ? uri.AbsolutePath : uri.AbsolutePath + "/";
                _listener.Prefixes.Add(uri.Scheme + "://" + host + ":" + uri.Port + path);
            }
            _listener.Start();

            HttpListener listener = _listener;
            var thread = new Thread(() => Listen(listener)) { IsBackground = true, Name = "NancyHost" };
            thread.Start();
        }

        public void Stop()
        {
            if (_listener == null)
                return;
            try
            {
                _listener.Stop();
                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            _listener = null;
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext http)
        {
            try
            {
                var context = new NancyContext();
                // RequestStartup gets the single application-wide container here, whereas Nancy
                // passes a child container created for each request.
                Bootstrapper.Pipelines pipelines = _bootstrapper.StartRequest(_container, context);
                try
                {
                    context.Response = await Dispatch(http.Request);
                }
                catch (Exception ex)
                {
                    context.Response = Response.Text(ex.ToString(), HttpStatusCode.InternalServerError);
                }
                pipelines.AfterRequest.Invoke(context);
                Write(http, context.Response);
            }
            catch (Exception)
            {
                try { http.Response.Abort(); } catch (Exception) { }
            }
        }

        private string[] RelativeSegments(Uri url)
        {
            string[] segments = url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            foreach (Uri baseUri in _baseUris)
            {
                string[] basePath = baseUri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (basePath.Length > 0 && segments.Length >= basePath.Length
                    && basePath.Select((s, i) => string.Equals(s, segments[i], StringComparison.OrdinalIgnoreCase)).All(b => b))
                    return segments.Skip(basePath.Length).ToArray();
            }
            return segments;
        }

        private async Task<Response> Dispatch(HttpListenerRequest http)
        {
            string[] path = RelativeSegments(http.Url);
            string method = http.HttpMethod.ToUpperInvariant();
            string routeMethod = method == "HEAD" ? "GET" : method;

            var matching = _routes.Where(r => r.Route.Match(path, null) >= 0).ToList();
            HostRoute best = matching.Where(r => r.Route.Method == routeMethod)
                .OrderByDescending(r => r.Route.Match(path, null)).FirstOrDefault();
            if (best == null)
            {
                if (matching.Count == 0)
                    return Response.Text("", HttpStatusCode.NotFound);
                string allow = string.Join(", ", matching.Select(r => r.Route.Method).Distinct());
                return Response.Text("", method == "OPTIONS" ? HttpStatusCode.OK : HttpStatusCode.MethodNotAllowed).WithHeader("Allow", allow);
            }

            var body = new MemoryStream();
            http.InputStream.CopyTo(body);
            body.Position = 0;
            var query = new DynamicDictionary();
            foreach (string key in http.QueryString.AllKeys.Where(k => k != null))
                query.Set(key, http.QueryString[key]);

            var module = (NancyModule)Activator.CreateInstance(best.Module);
            module.Request = new Request
            {
                Url = new Url(http.Url.ToString()),
                UserHostAddress = http.RemoteEndPoint?.Address.ToString(),
                Query = query,
                Body = body
            };
            Route route = module.Routes[best.Index];
            var captures = new DynamicDictionary();
            route.Match(path, captures);

            object result = route.Action(captures);
            var task = result as Task;
            if (task != null)
            {
                await task;
                result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
            }

            Response response = result as Response;
            if (response == null)
                response = result is string ? Response.Text((string)result, HttpStatusCode.OK) : module.Response.AsJson(result);
            if (method == "HEAD")
                response.Contents = new byte[0];
            return response;
        }

        private static void Write(HttpListenerContext http, Response response)
        {
            http.Response.StatusCode = (int)response.StatusCode;
            if (response.ContentType != null)
                http.Response.ContentType = response.ContentType;
            foreach (var header in response.Headers)
                http.Response.AddHeader(header.Key, header.Value);
            http.Response.ContentLength64 = response.Contents.Length;
            http.Response.OutputStream.Write(response.Contents, 0, response.Contents.Length);
            http.Response.Close();
        }
    }
}
