/*
 * One request header as a name and value pair. It is serializable and not MarshalByRefObject, so
 * it is copied by value when it crosses AppDomains.
 */
using System;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.HostCore.Http
{
    /// <summary>
    /// An HTTP header of a request.
    /// </summary>
    [Serializable]
    public class HttpHeader : IHttpHeader
    {
        public HttpHeader(String name, String value)
        {
            Name = name;
            Value = value;
        }

        public String Name { get; private set; }

        public String Value { get; private set; }
    }
}
