/*
 * Runs an HttpListener-based server that hands each request to a core service chosen by the first
 * path segment of its URL. Start first keeps only bindings that a throwaway listener can open,
 * then prepares SSL for each and retries starting the real listener before arming the accept loop.
 * Each EndGetContext callback queues the context to the thread pool for RequestReceived and arms
 * the next BeginGetContext, so accepting and processing overlap. RequestReceived builds an
 * HttpRequest, copies the core's response, including any further body chunks, onto the listener
 * response. Shutdown sets the shared stop flag that every accept step checks and briefly waits on
 * the active-request counter; Dispose then closes the listener once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.HostCore.Http
{
    /// <summary>
    /// The HTTP server.
    /// </summary>
    internal class HttpServer : IDisposable
    {
        #region Fields (3)

        /// <summary>
        /// Trims the trailing slash from the first path segment; for "/abc/def" the segments are
        /// "/", "abc/" and "def", so "abc/" becomes the core id "abc".
        /// </summary>
        private static readonly Char[] UrlSegmentTrimChars = new Char[] {'/'};
        /// <summary>
        /// Number of requests inside RequestReceived, changed only through Interlocked; Shutdown
        /// polls it to decide when to stop waiting.
        /// </summary>
        private long _activeRequestsCount;

        /// <summary>
        /// Goes from 0 to 1 through CompareExchange on the first Dispose, so cleanup runs once even
        /// when both Dispose and the finalizer call it.
        /// </summary>
        private int _disposeFlag;

        /// <summary>
        /// Set only by Shutdown; Start and every accept step check it so that no new start attempt
        /// or accept is begun after shutdown.
        /// </summary>
        private Boolean _stopFlag;
        #endregion Fields

        #region Construction and Destruction

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpServer"/> class.
        /// </summary>
        public HttpServer()
        {
            // Monitor has a public setter, so callers can replace this log output; the same
            // instance is passed to each HttpRequest and to the SSL helper.
            this.Monitor = new LogOutput(@"DispatcherEventSource");
        }

        #endregion Construction and Destruction

        #region Properties (2)

        /// <summary>
        /// Gets the Listener.
        /// </summary>
        /// <value>The Listener.</value>
        public HttpListener Listener { get; private set; }

        /// <summary>
        /// Gets the Monitor.
        /// </summary>
        /// <value>The Monitor.</value>
        public ILogOutput Monitor { get; set; }

        #endregion Properties

        #region Methods (12)

        // Public Methods (3)

        /// <summary>
        /// Starts the specified bindings.
        /// </summary>
        /// <param name="bindings">The bindings.</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        public void Start(ICollection<string> bindings)
        {
            // Enumerates the given bindings, so a null collection fails here; the result holds at
            // most one http and one https binding.
            ICollection<string> validBindings = GetValidBindings(bindings);
            if (validBindings != null && validBindings.Count > 0)
            {
                // NOTE a workaround for "SSL certificate not installed" exception on the HttpListener.Start()
                // Manually install the cert instead of the HttpListener's automated mangaement
                foreach (string validBinding in validBindings)
                {
                    // The SSL step runs for every validated binding before any start attempt of
                    // the real listener.
                    SslHelper.EnsureSslBinding(Monitor, validBinding);
                }
            }
            
            bool isStarted = false;
            Exception lastError = null;
            // Up to 30 attempts with a 3 second sleep after each failure, so giving up takes about
            // 30 × 3 = 90 seconds.
            for (int i = 0; i < 30; i++)
            {
                try
                {
                    // A shutdown during the retries ends Start quietly, without throwing and
                    // without arming the accept loop.
                    if (_stopFlag)
                    {
                        return;
                    }

                    isStarted = false;
                    lastError = null;
                    // Each attempt builds a fresh listener with the validated prefixes; a failed
                    // attempt's listener is not reused.
                    InitializeListener(validBindings);
                    Listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
                    Listener.Start();
                    isStarted = true;
                    break;
                }
                catch (Exception ex)
                {
                    if (_stopFlag)
                    {
                        return;
                    }
                    
                    lastError = ex;
                    // Attempts 0 to 19 log at debug level, attempts 20 to 29 at warning level.
                    if (i < 20)
                    {
                        this.Monitor.Debug("Listener initialization error(" + i + "). Error: " + ex);
                    }
                    else
                    {
                        this.Monitor.Warning("Listener initialization error(" + i + "). Error: " + ex);
                    }

                    Thread.Sleep(3000);
                }
            }

            // After all 30 attempts fail, the message carries the text of the last exception only.
            if (!isStarted)
            {
                throw new InvalidOperationException("Unable to initialize server listener. Last error: " + lastError);
            }

            // Arms the accept loop; each callback arms the next accept once, so one accept is
            // outstanding at a time.
            this.Listener.BeginGetContext(EndGetContext, null);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Shutdowns this instance.
        /// </summary>
        public void Shutdown()
        {
            // Shutdown neither closes nor stops the listener; Dispose closes it afterwards.
            Monitor.Info("Shutting down the HttpServer...");
            _stopFlag = true;
            
            int tries = 0;
            // Waits at most 5 × 100 ms = 500 ms; with no active requests the loop is skipped, and
            // with requests still active after five sleeps it logs and leaves.
            while (_activeRequestsCount > 0 || tries == 5)
            {
                if (tries == 5)
                {
                    Monitor.Debug("Unable to shutdown the HttpServer gracefully. Timeout expired.");
                    break;
                }

                tries++;
                Thread.Sleep(100);
            }
            
            Monitor.Debug("HttpServer shutdown.");
        }

        // Private Methods (7)

        /// <summary>
        /// Ends the get context.
        /// </summary>
        /// <param name="result">The result.</param>
        private void EndGetContext(IAsyncResult result)
        {
            // The flag is tested again at each step because Shutdown can set it from another
            // thread at any point.
            if (_stopFlag)
            {
                return;
            }

            try
            {
                if (_stopFlag)
                {
                    return;
                }

                // Throws when the listener has been closed or the accept failed; that is handled
                // in the catch below.
                HttpListenerContext httpContext = Listener.EndGetContext(result);
                if (!this._stopFlag)
                {
                    // Processing moves to the thread pool so this callback returns quickly;
                    // several requests can therefore run at the same time.
                    ThreadPool.QueueUserWorkItem(RequestReceived, httpContext);
                }

                if (_stopFlag)
                {
                    return;
                }

                // Arms the next accept only after the current context has been handed off.
                Listener.BeginGetContext(EndGetContext, null);
            }
            catch (ThreadAbortException)
            {
                // ignore silently
            }
            catch (Exception ex)
            {
                var httpListenerEx = ex.InnerException as HttpListenerException;
                // This native error code on the inner exception ends the accept loop without
                // logging and without arming another accept.
                if (httpListenerEx != null && httpListenerEx.NativeErrorCode == 995)
                {
                    return;
                }

                // Messages mentioning a network connection count as client disconnects and are
                // logged at debug level; all others as warnings.
                if (!String.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("network connection", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    // No request id exists at this stage, so "0" fills the id placeholder.
                    Monitor.Debug("{0}: Connection error (EndGetContext): " + ex.Message + ".", @"0");
                }
                else
                {
                    Monitor.Warning("{0}: Request processing error (EndGetContext): " + ex.Message + ".", @"0");
                }

                // A failed request ends only itself: the server goes on accepting the next ones
                if (!_stopFlag)
                {
                    Listener.BeginGetContext(EndGetContext, null);
                }
            }
        }

        /// <summary>
        /// Requests received.
        /// </summary>
        /// <param name="context">The context.</param>
        private void RequestReceived(Object context)
        {
            String requestId = null;
            HttpListenerContext httpContext = null;
            Boolean responseCalledClose = false;
            try
            {
                // The increment sits inside the try and the decrement in finally, so the count
                // stays balanced even when the cast or HttpRequest construction throws.
                Interlocked.Increment(ref _activeRequestsCount);

                httpContext = (HttpListenerContext) context;

                // The HttpRequest constructor reads the POST body and throws when it exceeds its
                // size limit; that exception lands in the catch and the finally aborts the
                // response.
                var request = new HttpRequest(httpContext, Monitor);
                requestId = request.UniqueId;

                String origin = httpContext.Request.Headers[@"Origin"] ?? String.Empty;
                // Format arguments are ordered so that the Referer ({4}) is printed before the URL
                // ({3}).
                String requestLog = String.Format("{0}: New request is received:\r\n\tMethod: {1}\r\n\tOrigin: {2}\r\n\tRef: {4}\r\n\tURL: {3}", requestId, httpContext.Request.HttpMethod, origin, request.RawUrl, httpContext.Request.Headers[@"Referer"]);
                // The full header list is appended only when the log output is verbose.
                if (Monitor.IsVerbose)
                {
                    var requestHeadersBuilder = new System.Text.StringBuilder(256);
                    foreach (string headerName in httpContext.Request.Headers.Keys)
                    {
                        requestHeadersBuilder.AppendFormat("\t{0}: {1}\r\n", headerName, httpContext.Request.Headers[headerName]);
                    }

                    requestLog += "\r\n\r\n" + requestHeadersBuilder;
                }

                Monitor.Debug(requestLog);

                String coreId = null;
                // Segments[0] is always "/", so Segments[1] is the first path segment; for a URL
                // of just "/" the core id stays null when passed to CoreManager.
                if (request.Url.Segments != null && request.Url.Segments.Length > 1 && !String.IsNullOrEmpty(request.Url.Segments[1]))
                {
                    coreId = request.Url.Segments[1].TrimEnd(UrlSegmentTrimChars);
                }
                
                IClientServicesCore coreService = CoreManager.GetCoreById(coreId);
                // The same request object is passed again later to fetch further body chunks from
                // this core.
                IHttpResponse response = coreService.ProcessHttpRequest(request);
                
                // A null or aborting response resets the connection without sending anything;
                // marking it closed stops the finally from aborting it again.
                if (response == null || response.Abort)
                {
                    httpContext.Response.Abort();
                    responseCalledClose = true;
                }
                else
                {
                    httpContext.Response.StatusCode = response.StatusCode;
                    httpContext.Response.StatusDescription = response.StatusMessage;
                    httpContext.Response.ProtocolVersion = response.Version;
                    httpContext.Response.SendChunked = response.IsChunkedResponse;
                    httpContext.Response.ContentLength64 = response.ContentLength;
                    httpContext.Response.KeepAlive = response.KeepAlive;
                    
                    // The copied headers skip Server and any header WebHeaderCollection restricts
                    // for responses, such as Content-Length; those values come from the properties
                    // set above.
                    httpContext.Response.Headers.Clear();
                    bool isDateHeaderSet = false;
                    foreach(IHttpHeader header in response.Headers)
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(header.Name, @"server")
                            || WebHeaderCollection.IsRestricted(header.Name, true))
                        {
                            continue;
                        }

                        // Date is detected before the empty-name check, so a supplied Date
                        // suppresses the empty Date added below.
                        if (StringComparer.OrdinalIgnoreCase.Equals(header.Name, "Date"))
                        {
                            isDateHeaderSet = true;
                        }

                        if (!String.IsNullOrEmpty(header.Name))
                        {
                            httpContext.Response.Headers.Add(header.Name, header.Value);
                        }
                    }

                    //header "server" is always set by http.sys until OS service pack is installed
                    httpContext.Response.Headers.Add(@"Server", string.Empty);

                    // An empty Date header is added only when the core supplied none.
                    if (!isDateHeaderSet)
                    {
                        httpContext.Response.Headers.Add(@"Date", string.Empty);
                    }

                    if (response.Body != null)
                    {
                        // After the first body, the core is asked again with the same request
                        // while HasMoreBodyData is true; a null response, an abort, or a chunk
                        // without more data ends the loop.
                        httpContext.Response.OutputStream.Write(response.Body, 0, response.Body.Length);

                        while (response != null && response.HasMoreBodyData)
                        {
                            response = coreService.ProcessHttpRequest(request);
                            if (response != null)
                            {
                                if (response.Abort)
                                {
                                    httpContext.Response.Abort();
                                    // Breaking after the abort still leads to the Close call
                                    // below.
                                    break;
                                }

                                httpContext.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
                            }
                        }
                    }

                    httpContext.Response.Close();
                    responseCalledClose = true;
                }

                Monitor.Debug("{0}: -------------------------------", requestId);
            }
            catch (Exception ex)
            {
                // Disconnect-like message texts are logged at debug level with the message only;
                // other failures are logged as warnings with the full exception.
                if (!String.IsNullOrEmpty(ex.Message)
                    && (ex.Message.IndexOf("network connection", StringComparison.OrdinalIgnoreCase) > -1
                    || ex.Message.IndexOf("is no longer available", StringComparison.OrdinalIgnoreCase) > -1
                    || ex.Message.IndexOf("thread exit or an application request", StringComparison.OrdinalIgnoreCase) > -1))
                {
                    this.Monitor.Debug("{0}: Connection error: " + ex.Message + ".", requestId);
                }
                else
                {
                    this.Monitor.Warning("{0}: Request processing error: " + ex + ".", requestId);
                }
            }
            finally
            {
                // Always runs, balancing the increment at the start of the try.
                Interlocked.Decrement(ref _activeRequestsCount);

                // Reached when an exception came before any Abort or Close; each call has its own
                // try so a failure in the abort still lets the close run.
                if (!responseCalledClose)
                {
                    try
                    {
                        httpContext.Response.Abort();
                    }
                    catch(Exception ex)
                    {
                        Monitor.Debug("{0}: Response abort (final code) error: " + ex.Message + ".", requestId);
                    }

                    try
                    {
                        httpContext.Response.Close();
                    }
                    catch(Exception ex)
                    {
                        Monitor.Debug("{0}: Response close (final code) error: " + ex.Message + ".", requestId);
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the listener.
        /// </summary>
        /// <param name="bindings">The bindings.</param>
        private void InitializeListener(ICollection<string> bindings)
        {
            // Each call replaces Listener; with no bindings the new listener keeps no prefixes.
            Listener = new HttpListener();
            if (bindings == null || bindings.Count == 0)
            {
                Monitor.Warning("The Bindings collection is either missing or empty.");
                return;
            }

            foreach (string binding in bindings)
            {
                Monitor.Debug("HttpServer.InitializeListener(). Binding will be used: " + binding + ".");
                Listener.Prefixes.Add(binding);
            }
        }

        /// <summary>
        /// Gets the valid bindings.
        /// </summary>
        /// <param name="sourceBindings">The source bindings.</param>
        /// <returns></returns>
        private ICollection<string> GetValidBindings(ICollection<string> sourceBindings)
        {
            var result = new List<string>();

            bool httpsPresent = false;
            bool httpPresent = false;

            foreach (string sourceBinding in sourceBindings)
            {
                // "http:/" cannot match an https binding, since its fifth character is "s" and not
                // ":", so the two checks do not overlap.
                if (httpsPresent && sourceBinding.StartsWith(@"https:/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (httpPresent && sourceBinding.StartsWith(@"http:/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using (var listener = new HttpListener())
                {
                    try
                    {
                        listener.Prefixes.Add(sourceBinding);
                        listener.Start();
                        listener.Stop();
                        
                        result.Add(sourceBinding);
                        Monitor.Info("HttpServer.GetValidBindings(). Binding was validated: " + sourceBinding + ".");

                        // Any validated binding not starting with "https:/" counts as the http
                        // one.
                        if (sourceBinding.StartsWith(@"https:/", StringComparison.OrdinalIgnoreCase))
                        {
                            httpsPresent = true;
                        }
                        else
                        {
                            httpPresent = true;
                        }

                        if (httpPresent && httpsPresent)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A binding that fails its trial is only logged; the next one is tried.
                        this.Monitor.Warning("HttpServer.GetValidBindings(). Binding was not validated: " + sourceBinding + ". Error: " + ex + ".");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(Boolean disposing)
        {
            if (Interlocked.CompareExchange(ref _disposeFlag, 1, 0) == 0)
            {
                try
                {
                    // Exceptions from Shutdown are swallowed so the listener is still closed.
                    this.Shutdown();
                }
                catch
                {
                }

                if (Listener != null)
                {
                    Listener.Close();
                }

                // Cleared after closing, so later callers see no listener.
                Listener = null;
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="HttpServer" /> class.
        /// </summary>
        ~HttpServer()
        {
            // The finalizer runs the same one-time cleanup, including Shutdown.
            Dispose(false);
        }
        #endregion Methods
    }
}
