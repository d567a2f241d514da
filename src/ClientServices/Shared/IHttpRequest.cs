using System;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// An HTTP request that the host hands to a core.
    /// </summary>
    public interface IHttpRequest
    {
        String Method { get; }

        String RawUrl { get; }

        byte[] Body { get; }
    }
}
