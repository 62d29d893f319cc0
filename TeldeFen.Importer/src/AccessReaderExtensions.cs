/*
 * Reads an Access table's rows, using ExportRows when the reader also implements
 * IAccessRowStreamer and its own Rows method otherwise.
 */
using System.Collections.Generic;

namespace TeldeFen.Importer
{
    public static class AccessReaderExtensions
    {
        public static IEnumerable<IReadOnlyDictionary<string, string>> ContentRows(this IAccessReader reader, string accessFilePath, string table)
        {
            // The as cast yields null instead of throwing when the reader lacks the streaming
            // interface.
            IAccessRowStreamer streamer = reader as IAccessRowStreamer;
            if (streamer == null)
            {
                return reader.Rows(accessFilePath, table);
            }
            return streamer.ExportRows(accessFilePath, table);
        }
    }
}
