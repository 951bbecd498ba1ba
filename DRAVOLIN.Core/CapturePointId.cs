/*
 * Byte-backed ids for three capture points, numbered zero to two.
 */
namespace DRAVOLIN.Core
{
    public enum CapturePointId : byte { Lode, Ranch, Station }
}
