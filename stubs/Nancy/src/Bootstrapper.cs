// A stand-in replacement for Nancy 2.x (DefaultNancyBootstrapper, pipelines), for running here:
// the host runs ApplicationStartup once and RequestStartup with fresh pipelines for each request.
using System;
using System.Collections.Generic;

namespace Nancy
{
    public class DefaultNancyBootstrapper
    {
        protected virtual void ApplicationStartup(TinyIoc.TinyIoCContainer container, Bootstrapper.IPipelines pipelines)
        {
        }

        protected virtual void RequestStartup(TinyIoc.TinyIoCContainer container, Bootstrapper.IPipelines pipelines, NancyContext context)
        {
        }

        internal void StartApplication(TinyIoc.TinyIoCContainer container)
        {
            // The pipelines passed to ApplicationStartup are discarded here, so hooks added there
            // never run; in Nancy, hooks added in ApplicationStartup apply to every request.
            ApplicationStartup(container, new Bootstrapper.Pipelines());
        }

        internal Bootstrapper.Pipelines StartRequest(TinyIoc.TinyIoCContainer container, NancyContext context)
        {
            var pipelines = new Bootstrapper.Pipelines();
            RequestStartup(container, pipelines, context);
            return pipelines;
        }
    }
}

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        AfterPipeline AfterRequest { get; }
    }

    internal class Pipelines : IPipelines
    {
        public AfterPipeline AfterRequest { get; } = new AfterPipeline();
    }

    public class AfterPipeline
    {
        private readonly List<Action<NancyContext>> _items = new List<Action<NancyContext>>();

        public void AddItemToEndOfPipeline(Action<NancyContext> item)
        {
            _items.Add(item);
        }

        internal void Invoke(NancyContext context)
        {
            foreach (var item in _items)
                item(context);
        }
    }
}
