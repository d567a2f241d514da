using System;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// An HTTP header.
    /// </summary>
    public interface IHttpHeader
    {
        String Name { get; }

        String Value { get; }
    }
}
