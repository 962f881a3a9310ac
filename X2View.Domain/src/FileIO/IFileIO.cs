using System.IO;
using X2View.Domain.Utilities;

namespace X2View.Domain.FileIO
{
    /// <summary>
    /// File access for sessions, combining the checks and stream reads with session import and
    /// export and background progress.
    /// </summary>
    public interface IFileIO : IThreadHandler, ISessionImporter, ISessionExporter
    {
        /// <summary>
        /// Checks if a file exist in the filesystem
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        bool FileExists(string filename);
        /// <summary>
        /// Gets a stream reader to read from the stream
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        StreamReader GetStream(string filename);
    }

    /// <summary>
    /// Abstract the process of importing a session from a X2 file
    /// </summary>
    public interface ISessionImporter
    {
        /// <summary>
        /// Imports a session from file
        /// </summary>
        /// <param name="filename">Filename</param>
        void ImportSession(string filename);
    }

    /// <summary>
    /// Abstract the process of exporting a session to a X2 file
    /// </summary>
    public interface ISessionExporter
    {
        /// <summary>
        /// Asynchronously exports the session into a X2 file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="async">Whether the operation should be done asynchronously</param>
        bool ExportSession(string filename, bool async = true);
        /// <summary>
        /// Get the last exception
        /// </summary>
        System.Exception LastException { get; }
    }
}
