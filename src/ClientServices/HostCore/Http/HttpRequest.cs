using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.HostCore.Http
{
    /// <summary>
    /// Defines the http request class
    /// </summary>
    public class HttpRequest : MarshalByRefObject, IHttpRequest, ICustomInvoke
    {
        #region Constants (1)

        /// <summary>
        /// Upper limit in bytes on a buffered POST body: 262144 = 256 * 1024, which is eight full
        /// reads of the 32 KB buffer below. A body of exactly this size is still accepted.
        /// </summary>
        private const int MaxRequestBodySize = 262144;

        #endregion Constants

        #region Variables Declaration

        /// <summary>
        /// Internal ConnectionId field
        /// </summary>
        private static readonly FieldInfo ConnectionIdField;

        private static readonly FieldInfo RequestIdField;

        /// <summary>
        /// unique identifier of the underlying connection.
        /// </summary>
        private readonly String _connectionId;

        /// <summary>
        /// Header collection.
        /// </summary>
        private readonly List<IHttpHeader> _headers = new List<IHttpHeader>();

        /// <summary>
        /// authentication status.
        /// </summary>
        private readonly Boolean _isAuthenticated;

        /// <summary>
        /// secure connection status.
        /// </summary>
        private readonly Boolean _isSecure;

        /// <summary>
        /// The local server endpoint.
        /// </summary>
        private readonly IPEndPoint _localEndPoint;

        /// <summary>
        /// The request method.
        /// </summary>
        private readonly String _method;

        /// <summary>
        /// request raw url.
        /// </summary>
        private readonly String _rawUrl;

        /// <summary>
        /// The initiator endpoint.
        /// </summary>
        private readonly IPEndPoint _remoteEndPoint;

        /// <summary>
        /// Classwide unique identifier (representing)
        /// </summary>
        private readonly String _uniqueId;

        /// <summary>
        /// The url.
        /// </summary>
        private readonly Uri _url;

        /// <summary>
        /// HTTP version.
        /// </summary>
        private readonly Version _version;

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// Initializes static members of the <see cref="HttpRequest"/> class.
        /// </summary>
        static HttpRequest()
        {
            // Reads private fields of HttpListenerRequest by name. GetField returns null when no
            // such field exists, and every use below checks for null and falls back.
            ConnectionIdField = typeof(HttpListenerRequest).GetField("m_ConnectionId", BindingFlags.Instance | BindingFlags.NonPublic);
            RequestIdField = typeof(HttpListenerRequest).GetField("m_RequestId", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Initializes a new instance of the HttpRequest class
        /// </summary>
        /// <param name="context">Http context</param>
        /// <param name="log"></param>
        public HttpRequest(HttpListenerContext context, ILogOutput log)
        {
            this.ContentLength = context.Request.ContentLength64;
            this.ContentEncoding = context.Request.ContentEncoding;

            // When the field exists, the unique id is the listener's own numeric request id.
            // Otherwise it is the request object's hash code, which is not guaranteed to be
            // distinct across requests.
            if (RequestIdField != null)
            {
                // This unboxing cast requires the field to be exactly UInt64. A field of any other
                // type throws InvalidCastException here.
                var reqId = (UInt64) RequestIdField.GetValue(context.Request);
                _uniqueId = reqId.ToString();
            }
            else
            {
                _uniqueId = context.Request.GetHashCode().ToString();
            }

            // This block covers only the logging and the reading of the body. The remaining fields
            // are copied after it.
            try
            {
                log.Debug("HttpRequest.cstor(). ID: " + this._uniqueId
                    + ". Method: " + context.Request.HttpMethod + ". HasEntityBody: " + context.Request.HasEntityBody + ". ContentLength: " + this.ContentLength
                    + ". Transfer-Encoding: " + context.Request.Headers[@"Transfer-Encoding"] + ".");
                // Only a POST that has an entity body is buffered. For every other request, Body
                // stays null and HasRequestBody stays false.
                if (context.Request.HasEntityBody 
                    && StringComparer.OrdinalIgnoreCase.Equals(context.Request.HttpMethod, "POST"))
                {
                    // A body is read when a positive Content-Length is declared or when the
                    // transfer is chunked.
                    if (this.ContentLength > 0
                        || StringComparer.OrdinalIgnoreCase.Equals(context.Request.Headers[@"Transfer-Encoding"], "chunked"))
                    {
                        int totalRead = 0;
                        using (var stream = new MemoryStream())
                        {
                            const int bufferSize = 32 * 1024;
                            var buf = new Byte[bufferSize];

                            int read;
                            // Reads until Read returns 0, so the whole body is held in memory.
                            while ((read = context.Request.InputStream.Read(buf, 0, buf.Length)) > 0)
                            {
                                stream.Write(buf, 0, read);

                                totalRead += read;
                                // The limit is checked after each write. Up to one buffer beyond
                                // it can be held before the throw: at most 262144 + 32768 = 294912
                                // bytes.
                                if (totalRead > MaxRequestBodySize)
                                {
                                    throw new InvalidOperationException(@"Request body size is larger than allowed.");
                                }
                            }

                            // Body is set even when nothing was read, giving an empty array.
                            // HasRequestBody is raised only for a non-empty body.
                            Body = stream.ToArray();
                            if (totalRead > 0)
                            {
                                log.Debug("HttpRequest.cstor(). ID: " + this._uniqueId + ". Body size: " + totalRead + ".");
                                HasRequestBody = true;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                log.Warning("HttpRequest.cstor(). ID: " + this._uniqueId + ". " 
                    + " Unable to process request body. Error: " + ex + ".");

                // A body that could not be read fails the request: it is not handed on as a request without a body
                throw;
            }


            // These fields are filled only after the body has been read without error.
            this._method = context.Request.HttpMethod;
            this._rawUrl = context.Request.RawUrl;
            this._version = context.Request.ProtocolVersion;
            if (ConnectionIdField != null)
            {
                // Needs the same exact UInt64 field type. ConnectionId is the empty string when
                // the field is absent.
                var connId = (UInt64) ConnectionIdField.GetValue(context.Request);
                _connectionId = connId.ToString();
            }
            else
            {
                _connectionId = String.Empty;
            }

            this._isAuthenticated = context.Request.IsAuthenticated;
            this._isSecure = context.Request.IsSecureConnection;
            this._localEndPoint = context.Request.LocalEndPoint;
            this._remoteEndPoint = context.Request.RemoteEndPoint;
            if (context.Request.Headers != null)
            {
                // Adds one HttpHeader per distinct name, with the value the collection's indexer
                // returns for that name.
                foreach (String name in context.Request.Headers.AllKeys)
                {
                    _headers.Add(new HttpHeader(name, context.Request.Headers[name]));
                }
            }

            this._url = context.Request.Url;
        }

        #endregion Construction and Destruction

        #region Properties

        /// <summary>
        /// Gets a value indicating whether [request has request body].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [has request body]; otherwise, <c>false</c>.
        /// </value>
        public Boolean HasRequestBody { get; private set; }

        /// <summary>
        /// Gets the length of the content.
        /// </summary>
        /// <value>The length of the content.</value>
        public Int64 ContentLength { get; private set; }

        /// <summary>
        /// Gets the body.
        /// </summary>
        /// <value>The body.</value>
        public byte[] Body { get; private set; }

        /// <summary>
        /// Gets the content encoding.
        /// </summary>
        /// <value>The content encoding.</value>
        public Encoding ContentEncoding { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the connection is secured.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is secure; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsSecureConnection
        {
            get { return this._isSecure; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is authenticated.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is authenticated; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsAuthenticated
        {
            get { return this._isAuthenticated; }
        }

        /// <summary>
        /// Gets the remote end point.
        /// </summary>
        /// <value>The remote end point.</value>
        public IPEndPoint RemoteEndPoint
        {
            get { return this._remoteEndPoint; }
        }

        /// <summary>
        /// Gets the local end point.
        /// </summary>
        /// <value>The local end point.</value>
        public IPEndPoint LocalEndPoint
        {
            get { return this._localEndPoint; }
        }

        /// <summary>
        /// Gets the method.
        /// </summary>
        /// <value>The method.</value>
        public String Method
        {
            get { return this._method; }
        }

        /// <summary>
        /// Gets the raw URL.
        /// </summary>
        /// <value>The raw URL.</value>
        public String RawUrl
        {
            get { return this._rawUrl; }
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <value>The URL.</value>
        public Uri Url
        {
            get { return this._url; }
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public Version Version
        {
            get { return this._version; }
        }

        /// <summary>
        /// Gets the connection id.
        /// </summary>
        /// <value>The connection id.</value>
        public String ConnectionId
        {
            get { return this._connectionId; }
        }

        /// <summary>
        /// Gets the unique identifier.
        /// </summary>
        /// <value>The unique identifier.</value>
        public String UniqueId
        {
            get { return this._uniqueId; }
        }

        /// <summary>
        /// Gets the headers.
        /// </summary>
        /// <value>The headers.</value>
        public IList<IHttpHeader> Headers
        {
            get { return this._headers; }
        }

        #endregion Properties

        #region Methods (2)

        // Public Methods (2)

        /// <summary>
        /// Customs the invoke.
        /// </summary>
        /// <param name="invocationName">Name of the invocation.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public Object CustomInvoke(String invocationName, Object[] parameters)
        {
            return null;
        }

        /// <summary>
        /// Obtains a lifetime service object to control the lifetime policy for this instance.
        /// </summary>
        /// <returns>An object of type <see cref="System.Runtime.Remoting.Lifetime.ILease"/> used to control the lifetime policy for this instance. This is the current lifetime service object for this instance if one exists; otherwise, a new lifetime service object initialized to the value of the <see cref="System.Runtime.Remoting.Lifetime.LifetimeServices.LeaseManagerPollTime"/> property.</returns>
        /// <exception cref="T:System.Security.SecurityException">The immediate caller does not have infrastructure permission.</exception>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=2.0.3600.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="Infrastructure"/></PermissionSet>
        public override Object InitializeLifetimeService()
        {
            // Lease timings can be changed only while the lease is still in the Initial state, so
            // they are set just once here.
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (lease != null)
            {
                if (lease.CurrentState == LeaseState.Initial)
                {
                    // The object stays alive for 10 minutes at first. Sponsors get 2 minutes to
                    // answer a renewal, and each call keeps at least 2 seconds on the lease.
                    lease.InitialLeaseTime = TimeSpan.FromMinutes(10);
                    lease.SponsorshipTimeout = TimeSpan.FromMinutes(2);
                    lease.RenewOnCallTime = TimeSpan.FromSeconds(2);
                }
            }

            return lease;
        }

        #endregion Methods
    }
}
