/*
 * Tmds.DBus proxies for Avahi's system-bus API: the server gives the path of a new entry group,
 * which gets a service added and is then committed to publish it.
 */
using Tmds.DBus;

namespace AutomaticHekControl.DBus.Avahi
{
    [DBusInterface("org.freedesktop.Avahi.Server")]
    public interface IServer : IDBusObject
    {
        Task<string> GetHostNameAsync();
        Task<ObjectPath> EntryGroupNewAsync();
    }

    [DBusInterface("org.freedesktop.Avahi.EntryGroup")]
    public interface IEntryGroup : IDBusObject
    {
        Task AddServiceAsync(int Interface, int Protocol, uint Flags, string Name, string Type, string Domain, string Host, ushort Port, byte[][] Txt);
        Task CommitAsync();
    }
}
