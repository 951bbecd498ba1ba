/*
 * Byte-sized connection states; Offline is 0 and the default, Failed is 5.
 */
namespace DRAVOLIN
{
    public enum OnlineState : byte { Offline, StartingHost, Hosting, Connecting, Connected, Failed }
}
