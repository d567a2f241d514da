/*
 * Bundles an IClientServicesCore with the AppDomain and version string it was created with, plus a
 * UTC timestamp that callers refresh through MarkAccess and read back through LastAccess.
 */
using System;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.HostCore
{
    internal class CoreHost
    {
        private readonly IClientServicesCore _core;
        private readonly AppDomain _coreDomain;
        private readonly String _versionId;
        /// <summary>
        /// Stays at DateTime.MinValue until MarkAccess is first called, because the constructor
        /// never sets it.
        /// </summary>
        private DateTime _lastAccess;

        public CoreHost(AppDomain coreDomain, String versionId, IClientServicesCore core)
        {
            _coreDomain = coreDomain;
            _versionId = versionId;
            _core = core;
        }

        public DateTime LastAccess { get { return _lastAccess; } }

        public IClientServicesCore Core { get { return _core; } }

        public String VersionId { get { return _versionId; } }

        public AppDomain CoreDomain { get { return _coreDomain; } }

        public void MarkAccess()
        {
            _lastAccess = DateTime.UtcNow;
        }
    }
}
