using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Web;
using System.Web.UI;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// The application: an error that a page does not handle goes into Session["error"], which
    /// CustomError.aspx shows, and the user is sent there.
    /// </summary>
    public class Global : HttpApplication
    {
        /// <summary>
        /// Mono's System.Web has no ASP.NET synchronization context, so the async void handlers of the
        /// Async="true" pages (ITSMTicketHistory, Service_Now_Settings, LiveMonitor) would go on after the
        /// page has been rendered. Such a page runs under a context that keeps their continuations and runs
        /// them on the request thread after Load and after the postback events, before the page renders.
        /// </summary>
        protected void Application_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            Page page = Context.Handler as Page;
            // (Mono's Page.IsAsync stays false; the page compiled from Async="true" is an IHttpAsyncHandler.)
            if (!(page is IHttpAsyncHandler))
            {
                return;
            }
            RequestSynchronizationContext context = new RequestSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            // Added after InitComplete, so that this Load handler comes after the page's own Page_Load.
            page.InitComplete += (s, a) => page.Load += (s2, a2) => context.RunPending();
            page.LoadComplete += (s, a) => context.RunPending();
        }

        protected void Application_PostRequestHandlerExecute(object sender, EventArgs e)
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        private sealed class RequestSynchronizationContext : SynchronizationContext
        {
            private readonly BlockingCollection<Tuple<SendOrPostCallback, object>> queue = new BlockingCollection<Tuple<SendOrPostCallback, object>>();
            private int pending;

            public override void OperationStarted() { Interlocked.Increment(ref pending); }

            public override void OperationCompleted() { Interlocked.Decrement(ref pending); queue.Add(Tuple.Create<SendOrPostCallback, object>(null, null)); }

            public override void Post(SendOrPostCallback d, object state) { queue.Add(Tuple.Create(d, state)); }

            public override void Send(SendOrPostCallback d, object state) { d(state); }

            public void RunPending()
            {
                Tuple<SendOrPostCallback, object> item;
                while (Volatile.Read(ref pending) > 0)
                {
                    item = queue.Take();
                    item.Item1?.Invoke(item.Item2);
                }
                while (queue.TryTake(out item))
                {
                    item.Item1?.Invoke(item.Item2);
                }
            }
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            Exception ex = Server.GetLastError();
            if (ex == null)
            {
                return;
            }
            // The page's own exception, not the HttpUnhandledException that wraps it.
            if (ex is HttpUnhandledException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            // Without a session (e.g. a request for a missing file) customErrors sends the user on; an
            // error on the error page itself is left to customErrors too, so that it cannot loop.
            if (Context.Session == null || Request.Path.EndsWith("/CustomError.aspx", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // CustomError.aspx puts the text into a Label, which does not encode it, and the message can
            // carry what the user typed (request validation), so it is HTML-encoded here.
            Context.Session["error"] = HttpUtility.HtmlEncode(ex.Message);
            Server.ClearError();
            Response.Redirect("~/CustomError.aspx", false);
            Context.ApplicationInstance.CompleteRequest();
        }
    }
}
