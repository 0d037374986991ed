/*
 * Nancy bootstrapper that leaves application startup empty and, for each request, adds an
 * after-request hook stamping CORS headers that allow any origin to call with POST or GET.
 */
using Nancy;

namespace FrCmdSource.CALDEVIK
{
    public class CustomBootstrapper : DefaultNancyBootstrapper
    {
        protected override void ApplicationStartup(
            Nancy.TinyIoc.TinyIoCContainer container,
            Nancy.Bootstrapper.IPipelines pipelines)
        {
        }
        protected override void RequestStartup(Nancy.TinyIoc.TinyIoCContainer container,
                        Nancy.Bootstrapper.IPipelines pipelines, NancyContext context)
        {
            // Added at the end of the after-request pipeline, so it runs once ctx.Response has
            // been produced and adds its headers to that response.
            pipelines.AfterRequest.AddItemToEndOfPipeline((ctx) =>
            {
                ctx.Response
                .WithHeader("Access-Control-Allow-Origin", "*")
                .WithHeader("Access-Control-Allow-Methods", "POST,GET")
                .WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-type");
                
            });
        }
    }
}
