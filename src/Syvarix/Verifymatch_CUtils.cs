using System.Collections.Concurrent;
using System.IO;
using System.Text;
using JetBrains.Annotations;

namespace Syvarix
{

    public class Verifymatch_CUtils
    {
        /// <summary>
        /// Reads the layout written by SerializeHashDictionary: an Int32 count, then for each entry
        /// a key, a presence flag and the value only when the flag is true.
        /// </summary>
        internal static ConcurrentDictionary<string, string> DeserializeHashDictionary(byte[] serializedData)
        {
            ConcurrentDictionary<string, string> result;
            using (MemoryStream memoryStream = new MemoryStream(serializedData))
            using (BinaryReader reader = new BinaryReader(memoryStream, Encoding.UTF8))
            {
                int count = reader.ReadInt32();
                // A negative count is the marker for a null dictionary, so null is returned rather
                // than an empty one.
                if (count < 0)
                {
                    return null;
                }
                result = new ConcurrentDictionary<string, string>();
                for (int i = 0; i < count; i++)
                {
                    string key = reader.ReadString();
                    string value = reader.ReadBoolean() ? reader.ReadString() : null;
                    // Indexer assignment means a repeated key keeps its last value instead of
                    // throwing.
                    result[key] = value;
                }
            }
            return result;
        }

        internal static byte[] SerializeHashDictionary(ConcurrentDictionary<string, string> hashDictionary)
        {
            byte[] result;
            using (MemoryStream memoryStream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memoryStream, Encoding.UTF8))
            {
                if (hashDictionary == null)
                {
                    // Writes -1 so the reader can tell a null dictionary apart from an empty one
                    // with count 0.
                    writer.Write(-1);
                }
                else
                {
                    // The snapshot fixes the count and the entries together, so concurrent edits
                    // cannot make the written count disagree with the entries that follow.
                    var entries = hashDictionary.ToArray();
                    writer.Write(entries.Length);
                    foreach (var entry in entries)
                    {
                        writer.Write(entry.Key);
                        writer.Write(entry.Value != null);
                        if (entry.Value != null)
                        {
                            writer.Write(entry.Value);
                        }
                    }
                }
                // The writer is flushed before the stream is copied, so no buffered bytes are left
                // out of the result.
                writer.Flush();
                result = memoryStream.ToArray();
            }
            return result;
        }
    }
}
