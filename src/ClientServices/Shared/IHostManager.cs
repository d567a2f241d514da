namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// The host's services, handed to every core on initialization.
    /// </summary>
    public interface IHostManager
    {
    }
}
