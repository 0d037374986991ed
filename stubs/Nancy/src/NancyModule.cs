// A stand-in replacement for Nancy 2.x (NancyModule), for running here: routes registered with
// Get/Post, the current Request and the Response formatter.
using System;
using System.Collections.Generic;

namespace Nancy
{
    /// <summary>
    /// Only path and action here; Nancy's Get and Post also take an optional condition and route
    /// name, and have async overloads.
    /// </summary>
    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        protected NancyModule()
        {
            Response = new ResponseFormatter();
        }

        public Request Request { get; internal set; }

        public IResponseFormatter Response { get; }

        public void Get(string path, Func<dynamic, object> action)
        {
            Routes.Add(new Route("GET", path, action));
        }

        public void Post(string path, Func<dynamic, object> action)
        {
            Routes.Add(new Route("POST", path, action));
        }
    }

    internal class Route
    {
        public readonly string Method;
        public readonly string[] Segments;
        public readonly Func<dynamic, object> Action;

        public Route(string method, string path, Func<dynamic, object> action)
        {
            Method = method;
            Segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Action = action;
        }

        /// <summary>Number of literal segments when the path matches (a literal beats a capture), else -1.</summary>
        public int Match(string[] path, DynamicDictionary captures)
        {
            if (path.Length != Segments.Length)
                return -1;
            int literals = 0;
            for (int i = 0; i < path.Length; i++)
            {
                string seg = Segments[i];
                if (seg.StartsWith("{") && seg.EndsWith("}"))
                {
                    // Nancy reads a constraint such as {id:int} from the braces; this stub keeps
                    // the whole inner text as the capture's name.
                    captures?.Set(seg.Substring(1, seg.Length - 2), path[i]);
                }
                else if (string.Equals(seg, path[i], StringComparison.OrdinalIgnoreCase))
                {
                    literals++;
                }
                else
                {
                    return -1;
                }
            }
            return literals;
        }
    }
}
