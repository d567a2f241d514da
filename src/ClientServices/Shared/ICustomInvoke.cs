using System;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// A named call that crosses the host and core boundary.
    /// </summary>
    public interface ICustomInvoke
    {
        Object CustomInvoke(String invocationName, Object[] parameters);
    }
}
