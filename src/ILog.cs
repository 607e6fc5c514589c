/*
 * Logging sink with debug and error writers; S3Util.Log sends its request totals through Debug.
 */
using System.IO;

namespace garretec.cloud.io
{
    public interface ILog
    {
        TextWriter DebugWriter { get; }
        TextWriter ErrorWriter { get; }
        void Debug(object obj);
        void Error(object obj);
    }
}
