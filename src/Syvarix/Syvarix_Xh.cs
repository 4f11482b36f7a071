/*
 * Hashes plugin and config files into hex strings and compares two sets of them to decide whether
 * a client's files match a server's. FileHasher turns a folder-plus-patterns string into a file
 * list, hashes the files on a bounded number of worker tasks, and gathers results in a
 * ConcurrentDictionary keyed by trimmed path or by bare file name. HashVerifier stores those scans
 * in the static fields Syvarix.HashCache and Syvarix.ReceivedHashes. CompareHashes drops entries
 * whose hash is greylisted, then matches keys and hashes. VerifyPackageAsync reads the other
 * side's hashes from a ZPackage and runs that comparison.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace Syvarix
{
    public class Syvarix_Xh
    {

        public class FileHasher
        {
            /// <summary>
            /// The argument packs a directory and a comma-separated list of patterns into one path.
            /// For example, "C:\g\plugins\y.txt,*.dll" yields directory "C:\g\plugins" and patterns
            /// "y.txt" and "*.dll", each searched through all subfolders. A file matching two
            /// patterns is listed twice, but TryAdd keeps a single entry for it.
            /// </summary>
            internal static ConcurrentDictionary<string, string> HashFolder(string folderPath)
            {
                string directory = Path.GetDirectoryName(folderPath) ?? string.Empty;
                string[] patterns = Path.GetFileName(folderPath).Split(','); // patterns = *.dll,y.txt
                List<string> filePaths = new List<string>();
                foreach (string pattern in patterns)
                {
                    filePaths.AddRange(Directory.GetFiles(directory, pattern.Trim(), SearchOption.AllDirectories));
                }

                var fileHashes = new ConcurrentDictionary<string, string>();
                int counter = 0;
                // At most half the logical processors hash at once, with a floor of one. For
                // example, 8 processors allow 4 tasks, and 1 processor gives 1 / 2 = 0, raised to
                // 1.
                int maxThreads = Math.Max(1, Environment.ProcessorCount / 2);
                SemaphoreSlim semaphore = new SemaphoreSlim(maxThreads);
                List<Task> tasks = new List<Task>();
                foreach (string item in filePaths)
                {
                    // Wait blocks this loop until a running task releases a slot, so no more than
                    // maxThreads hashes run at the same time.
                    semaphore.Wait();
                    tasks.Add(Task.Run(() => HashFileRelative(item, fileHashes, semaphore, Syvarix.ReservedLabel ?? string.Empty)));
                    Interlocked.Increment(ref counter);
                }

                // If any file cannot be opened or read, its task faults and WaitAll throws an
                // AggregateException once all tasks have ended, so nothing is returned.
                Task.WaitAll(tasks.ToArray());
                ZLog.Log("[Syvarix] Scanned client plugins:");
                // The value logged here is counter, the number of files queued, not a duration.
                ZLog.Log(string.Format("[Syvarix] Total time scanning client files {0}", counter));
                ZLog.Log("[Syvarix] Client scan finished.");
                ZLog.Log("");
                return fileHashes;
            }

            /// <summary>
            /// Scans like HashFolder but logs each directory and pattern searched, and reports the
            /// file count and elapsed wall time through Unity's Debug.Log.
            /// </summary>
            internal static ConcurrentDictionary<string, string> HashFolderVerbose(string folderPath)
            {
                string directory = Path.GetDirectoryName(folderPath) ?? string.Empty;
                string[] patterns = Path.GetFileName(folderPath).Split(',');
                List<string> filePaths = new List<string>();
                foreach (string pattern in patterns)
                {
                    ZLog.Log("[Syvarix] Scanning dir path: " + directory + " for filt file + " + pattern.Trim());
                    filePaths.AddRange(Directory.GetFiles(directory, pattern.Trim(), SearchOption.AllDirectories));
                }
                var fileHashes = new ConcurrentDictionary<string, string>();
                DateTime now = DateTime.Now;
                int counter = 0;
                int maxThreads = Math.Max(1, Environment.ProcessorCount / 2);
                SemaphoreSlim semaphore = new SemaphoreSlim(maxThreads);
                List<Task> tasks = new List<Task>();
                foreach (string item in filePaths)
                {
                    semaphore.Wait();
                    tasks.Add(Task.Run(() => HashFileRelative(item, fileHashes, semaphore, Syvarix.ReservedLabel ?? string.Empty)));
                    Interlocked.Increment(ref counter);
                }
                Task.WaitAll(tasks.ToArray());
                TimeSpan timeSpan = DateTime.Now - now;
                Debug.Log("[Syvarix] Scanned Server Plugins:");
                Debug.Log($"[Syvarix] Total time scanning server files {counter} : {timeSpan}");
                Debug.Log("[Syvarix] Server scan finished.");
                Debug.Log("");
                return fileHashes;
            }

            /// <summary>
            /// Hashes every file under the Syvarix folder inside the BepInEx config path, keying
            /// each entry by file name alone. Entries from different subfolders therefore collide
            /// when their names match.
            /// </summary>
            internal static ConcurrentDictionary<string, string> HashConfigFiles()
            {
                string[] files = Directory.GetFiles(Path.Combine(Paths.ConfigPath, "Syvarix"), "*", SearchOption.AllDirectories);
                var fileHashes = new ConcurrentDictionary<string, string>();
                int maxThreads = Math.Max(1, Environment.ProcessorCount / 2);
                SemaphoreSlim semaphore = new SemaphoreSlim(maxThreads);
                List<Task> tasks = new List<Task>();
                foreach (string file in files)
                {
                    semaphore.Wait();
                    tasks.Add(Task.Run(() => HashFileByName(file, fileHashes, semaphore)));
                }

                Task.WaitAll(tasks.ToArray());
                return fileHashes;
            }

            /// <summary>
            /// Returns the text after the first occurrence of breakpoint, using an ordinal-agnostic
            /// IndexOf.
            /// </summary>
            private static string TrimToBreakpoint(string fullPath, string breakpoint)
            {
                int index = fullPath.IndexOf(breakpoint);
                return fullPath.Substring(index + breakpoint.Length);
            }
            internal static void HashFileRelative(string filePath, ConcurrentDictionary<string, string> fileHashes, SemaphoreSlim semaphore, string breakpoint) // Server
            {
                try
                {
                    string hash = ComputeFileHash(filePath);
                    // The key is whatever follows the first occurrence of breakpoint. For example,
                    // with breakpoint "plugins", "C:\g\plugins\a\b.dll" becomes "\a\b.dll". An empty
                    // breakpoint matches at index 0, so the full path is kept.
                    string key = TrimToBreakpoint(filePath, breakpoint);
                    // TryAdd keeps the first entry for a key, so a repeated key never overwrites
                    // an earlier hash.
                    fileHashes.TryAdd(key, hash);
                }
                finally
                {
                    // Release happens in finally so a failed hash still frees its slot. Without it
                    // the producer loop would block forever on Wait.
                    semaphore.Release();
                }
            }
            internal static void HashFileByName(string filePath, ConcurrentDictionary<string, string> fileHashes, SemaphoreSlim semaphore) // Checks only the name itself
            {
                try
                {
                    string hash = ComputeFileHash(filePath);
                    string fileName = Path.GetFileName(filePath);
                    // Two files with the same name in different subfolders share this key. Only
                    // the task that finishes first is stored, so which file's hash wins can vary
                    // from run to run.
                    fileHashes.TryAdd(fileName, hash);
                }
                finally
                {
                    semaphore.Release();
                }
            }
            /// <summary>
            /// The file is read in 512-byte chunks into the accumulator, and the final hash is
            /// returned as lowercase hex. FileShare.Read lets other readers keep the file open
            /// while it is being hashed.
            /// </summary>
            internal static string ComputeFileHash(string filePath)
            {
                StreamingHashAccumulator accumulator = new StreamingHashAccumulator(512);
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                {
                    byte[] buffer = new byte[512];
                    int bytesRead;
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        accumulator.Write(buffer, 0, bytesRead);
                    }
                    byte[] hash = new byte[accumulator.GetHashLength()];
                    accumulator.GetFinalHash(hash, 0);
                    StringBuilder stringBuilder = new StringBuilder();
                    foreach (byte b in hash)
                    {
                        // "x2" writes each byte as two lowercase hex digits, so the string is
                        // twice the hash length. For example, the byte 0x0A becomes "0a".
                        stringBuilder.Append(b.ToString("x2"));
                    }
                    return stringBuilder.ToString();
                }
            }
        }

        public class HashVerifier
        {
            /// <summary>
            /// Returns true only when, after greylisted hashes are removed, both sides have the
            /// same number of entries and every first-side key exists on the second side with an
            /// equal hash. Each problem found is logged before the result is returned.
            /// </summary>
            internal static bool CompareHashes(ConcurrentDictionary<string, string> clientHashes, ConcurrentDictionary<string, string> serverHashes, ConcurrentDictionary<string, string> greylistHashes)
            {
                var list1 = ExcludeGreylisted(clientHashes, greylistHashes); // this is the collection of client hases. NOT GREYLISTED.
                var list2 = ExcludeGreylisted(serverHashes, greylistHashes); // this is the collection of server hases. NOT GREYLISTED.


                // Equal counts are not enough to pass; they only choose which checking path runs.
                // Unequal counts always fail.
                if (list1.Count != list2.Count) // shortcut, if collections are exactly the same length you can skip, if they're not, THEN GO TO ERROR MODE
                {

                    // Except compares whole key/value pairs. A file present on both sides with
                    // different hashes therefore shows up in both serverOnly and clientOnly.
                    List<KeyValuePair<string, string>> serverOnly = list2.Except(list1).ToList(); // serverOnly, theres two lists, comparing 2 to 1
                    List<KeyValuePair<string, string>> clientOnly = list1.Except(list2).ToList(); // clientOnly, these two lists, comparing 1 to 2

                    int num = 0;

                    if (serverOnly.Any()) //if there are missing files from the servers
                    {
                        num = 1;
                        ZLog.Log("[The following plugins are missing on your client (Server version not found on client):");

                        foreach (var kv in serverOnly)
                            ZLog.Log($"[Syvarix] ({num++}) Missing Plugin that the server has: {kv.Key}");
                    }

                    if (clientOnly.Any())
                    {
                        num = 1;
                        ZLog.Log("[The following forbidden plugins are found (Client has a file not on server):");

                        foreach (var kv in clientOnly)
                            ZLog.Log($"[Syvarix] ({num++}): Extra plugins not on server: {kv.Key}");
                    }

                    //no need to check for hash mismatch error since we already know lengths are mismatched

                    return false;
                }
                else
                {
                    bool result = true;
                    var greylistedC = ExcludeGreylisted(clientHashes, greylistHashes);
                    var greylistedS = ExcludeGreylisted(serverHashes, greylistHashes);

                    // With equal counts, any extra key on the second side means some first-side
                    // key is missing there. So checking only first-side keys is enough to catch
                    // it. When a key is missing, valueInB is null in the log line.
                    foreach (var kv in greylistedC)
                    {
                        string valueInB;
                        if (!greylistedS.TryGetValue(kv.Key, out valueInB) || valueInB != kv.Value)
                        {
                            ZLog.Log("[Syvarix] Autism detected? or fucker trying to fuck fuck Clienkt mismatch for token: [" + kv.Key + "]" +
                                "\n MD5 hash: [" + kv.Value + "]" + "\n compared with SERVER: " + "MD5 hash: [" + valueInB + "]");
                            
                            result = false;
                        }
                    }

                    return result;
                }
            }
            /// <summary>
            /// Builds a new dictionary and leaves the input untouched. Filtering is by hash value,
            /// not by key, so a greylisted file is skipped wherever it sits and whatever its name.
            /// </summary>
            internal static ConcurrentDictionary<string, string> ExcludeGreylisted(ConcurrentDictionary<string, string> Hashes, ConcurrentDictionary<string, string> greylist)
            {
                var newDictionary = new ConcurrentDictionary<string, string>();

                foreach (KeyValuePair<string, string> item in Hashes)
                {
                    if (!IsGreylisted(item.Value, greylist))
                    {
                        newDictionary.TryAdd(item.Key, item.Value);
                    }
                }

                return newDictionary;
            }
            /// <summary>
            /// Does a linear scan over the greylist's values, ignoring its keys. An empty greylist
            /// never matches.
            /// </summary>
            internal static bool IsGreylisted(string value, ConcurrentDictionary<string, string> greylist)
            {
                foreach (KeyValuePair<string, string> item in greylist)
                {
                    if (item.Value == value)
                    {
                        return true;
                    }
                }

                return false;
            }
            /// <summary>
            /// Runs both scans synchronously on the calling thread. It stores them in the shared
            /// static fields and returns those same dictionary instances. The plugin scan covers
            /// y.txt and every DLL under the PluginRoot folder, keyed relative to ReservedLabel.
            /// </summary>
            internal static (ConcurrentDictionary<string, string> clientHashes, ConcurrentDictionary<string, string> serverHashes) LoadHashes() // returns a tuple of dictionaries
            {
                Syvarix.HashCache = FileHasher.HashFolder(string.Format("{0}y.txt,*.dll", PathRegistry.Folders["PluginRoot"])); //set clients hashes to what you have installed
                Syvarix.ReceivedHashes = FileHasher.HashConfigFiles();

                return (Syvarix.HashCache, Syvarix.ReceivedHashes);
            }

            internal static void SyncFromServer(string server)
            {
                // Both hashes run as fire-and-forget tasks. The static fields are replaced only
                // when each one finishes, so readers may still see the old values until then. A
                // failed hash is logged, and its field keeps the old value.
                Task.Run(() => Syvarix.HashCache = FileHasher.HashFolder(server)).ContinueWith(t => ZLog.LogError(o: t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                Task.Run(() => Syvarix.ReceivedHashes = FileHasher.HashConfigFiles()).ContinueWith(t => ZLog.LogError(o: t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }

            internal static Task<bool> VerifyPackageAsync(ZPackage pkg)
            {
                // The received byte array is turned back into a key-to-hash dictionary and passed
                // as the first argument to CompareHashes. The local HashCache is passed second.
                // Syvarix.ReceivedHashes serves as the greylist, so any file whose hash equals a
                // config file's hash is ignored.
                ConcurrentDictionary<string, string> serverMD5s = Syvarix_CUtils.DeserializeHashes(pkg.ReadByteArray());
                ZLog.Log($"[Syvarix] [RPC_CallCheck] " + $"=> Call_Check Received"); //RPC for calls running
                // Comparison runs synchronously, so the returned task is already complete. Its
                // result decides whether the check passes.
                return Task.FromResult(CompareHashes(serverMD5s, Syvarix.HashCache, Syvarix.ReceivedHashes)); //CompareHashes is the bool used to kick
            }
        }
    }
}
