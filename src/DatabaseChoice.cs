/*
 * Defines four internal choice values; Local, valued zero, is the default.
 */
namespace GalmeNix
{
    internal enum DatabaseChoice
    {
        Local,
        Server,
        Embedded,
        Later
    }
}
