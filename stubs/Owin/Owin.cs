// Stand-in for OWIN (Owin.IAppBuilder) and Katana (Microsoft.Owin), whose NuGet packages cannot be
// had here: the members mScope and the SELRIVEX stand-in call, and a small HttpListener host that
// runs the pipeline a startup's Configuration builds.
using Microsoft.Owin;
using Owin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// The builder for the requests whose path is path or lies below it.
        /// </summary>
        IAppBuilder Map(string path);

        /// <summary>
        /// The handler that answers this builder's requests.
        /// </summary>
        void Run(Func<IOwinContext, Task> handler);
    }
}

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        string Path { get; }
        Stream Body { get; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        Stream Body { get; }
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
    }

    public class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        readonly HttpListenerContext context;

        public OwinContext(HttpListenerContext context)
        {
            this.context = context;
        }

        public IOwinRequest Request => this;
        public IOwinResponse Response => this;
        public string Path => context.Request.Url.AbsolutePath;
        Stream IOwinRequest.Body => context.Request.InputStream;
        Stream IOwinResponse.Body => context.Response.OutputStream;

        public int StatusCode
        {
            get { return context.Response.StatusCode; }
            set { context.Response.StatusCode = value; }
        }

        public string ContentType
        {
            get { return context.Response.ContentType; }
            set { context.Response.ContentType = value; }
        }
    }

    class AppBuilder : IAppBuilder
    {
        readonly Dictionary<string, AppBuilder> branches = new Dictionary<string, AppBuilder>();
        Func<IOwinContext, Task> handler;

        public IAppBuilder Map(string path)
        {
            var branch = new AppBuilder();
            branches[path.TrimEnd('/')] = branch;
            return branch;
        }

        public void Run(Func<IOwinContext, Task> handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Runs the handler of the longest mapped path that holds the request's path; 404 when none.
        /// </summary>
        public Task Invoke(IOwinContext context)
        {
            string path = context.Request.Path.TrimEnd('/');
            var branch = branches.Where(b => path.Equals(b.Key, StringComparison.OrdinalIgnoreCase) || path.StartsWith(b.Key + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => b.Key.Length).Select(b => b.Value).FirstOrDefault();
            if (branch != null)
                return branch.Invoke(context);
            if (handler != null)
                return handler(context);
            context.Response.StatusCode = 404;
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Listens on url (e.g. http://127.0.0.1:5080) and answers each request with the pipeline
        /// that startup builds. Disposing the result stops the listener.
        /// </summary>
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var app = new AppBuilder();
            startup(app);
            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    var _ = Task.Run(async () =>
                    {
                        try
                        {
                            await app.Invoke(new OwinContext(context));
                        }
                        finally
                        {
                            context.Response.Close();
                        }
                    });
                }
            });
            return listener;
        }
    }
}
