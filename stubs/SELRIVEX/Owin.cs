// Stand-in for the maker's OWIN helpers (SELRIVEX.Owin): routing, error answers, JSON bodies and
// static files, written from mScope's callers only.
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Owin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace SELRIVEX.Owin
{
    public static class OwinExtension
    {
        /// <summary>
        /// Routes path, and the paths below it, to the handler configure sets up; "" takes what no
        /// other path takes.
        /// </summary>
        public static void MapHandler(IAppBuilder app, string path, Action<IAppBuilder> configure)
        {
            configure(app.Map(path));
        }

        /// <summary>
        /// Runs handler; an exception is answered by onError when given, else with status 500 and
        /// its message.
        /// </summary>
        public static async Task CatchAll(IOwinContext ctx, Func<IOwinContext, Task> handler, Func<IOwinContext, Exception, Task> onError)
        {
            try
            {
                await handler(ctx);
            }
            catch (Exception ex)
            {
                if (onError != null)
                    await onError(ctx, ex);
                else
                    await OwinContext.Error(ctx, ex, null);
            }
        }
    }

    public static class OwinContext
    {
        /// <summary>
        /// The request body as JSON; an empty body gives {}.
        /// </summary>
        public static JToken Parse(this IOwinContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                body = reader.ReadToEnd();
            return string.IsNullOrWhiteSpace(body) ? new JObject() : JToken.Parse(body);
        }

        /// <summary>
        /// Answers 200 with data as the JSON body.
        /// </summary>
        public static Task Write(this IOwinContext ctx, string data)
        {
            return Answer(ctx, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(data ?? ""));
        }

        /// <summary>
        /// Answers 500 with message, or the exception's own message when message is null.
        /// </summary>
        public static Task Error(this IOwinContext ctx, Exception ex, string message = null)
        {
            return Error(ctx, 500, message ?? ex.GetBaseException().Message);
        }

        public static Task Error(this IOwinContext ctx, int status, string message)
        {
            return Answer(ctx, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(message ?? ""));
        }

        /// <summary>
        /// Answers 400: something the request must hold is missing.
        /// </summary>
        public static Task Missing(this IOwinContext ctx, string message)
        {
            return Error(ctx, 400, message);
        }

        internal static Task Answer(IOwinContext ctx, int status, string contentType, byte[] data)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            return ctx.Response.Body.WriteAsync(data, 0, data.Length);
        }
    }

    public static class OwinStatic
    {
        /// <summary>
        /// Serves the file under physicalPath ("\" is the program's own folder) that the request's
        /// path names below rootPath; a path in defaults gets the file defaultFile names. The
        /// content type follows the extension, from contentTypes when it holds it. 404 when there
        /// is no such file.
        /// </summary>
        public static Task Serv(IOwinContext ctx, string rootPath, string physicalPath, string[] defaults, IDictionary<string, string> contentTypes, Func<IOwinContext, string> defaultFile)
        {
            string path = ctx.Request.Path.Substring(rootPath.Length);
            if (defaults != null && defaults.Contains(path))
                path = defaultFile(ctx);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, physicalPath.Replace('\\', '/').Trim('/'), path.TrimStart('/'));
            if (!File.Exists(file))
                return OwinContext.Error(ctx, 404, "Not found");
            string contentType;
            if (contentTypes == null || !contentTypes.TryGetValue(Path.GetExtension(file), out contentType))
                contentType = MimeMapping.GetMimeMapping(file);
            return OwinContext.Answer(ctx, 200, contentType, File.ReadAllBytes(file));
        }
    }
}
