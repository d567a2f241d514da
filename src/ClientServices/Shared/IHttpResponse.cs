/*
 * Exposes a core's HTTP answer as read-only properties: status, protocol version, chunked or
 * fixed-length framing, keep-alive, headers, body, and the abort and more-body-data flags.
 */
using System;
using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// A core's answer to an HTTP request.
    /// </summary>
    public interface IHttpResponse
    {
        Boolean Abort { get; }

        Int32 StatusCode { get; }

        String StatusMessage { get; }

        Version Version { get; }

        Boolean IsChunkedResponse { get; }

        Int64 ContentLength { get; }

        Boolean KeepAlive { get; }

        IEnumerable<IHttpHeader> Headers { get; }

        byte[] Body { get; }

        Boolean HasMoreBodyData { get; }
    }
}
