namespace BelvoVik.Tac.Configuration.Objects.Applications
{
    /// <summary>
    /// The form of a <see cref="RemoteServerDefinition"/>.
    /// </summary>
    public enum RemoteServerDefinitionType
    {
        None,
        SingleIpPort,
        SingleIpPortRange,
        SingleHostNamePort,
        SingleHostNamePortRange,
        IpRangePort,
        IpRangePortRange
    }
}
