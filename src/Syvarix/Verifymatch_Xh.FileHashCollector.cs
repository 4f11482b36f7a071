/*
 * Hashes files on disk in parallel and returns maps from a key to a string built from each file's
 * 64-bit xxHash digest. The two pattern collectors expand a comma-separated file pattern under one
 * directory and all its subdirectories and key each hash by the path after a breakpoint; they
 * differ only in where they log. The config collector keys each hash by bare file name instead.
 * Every collector takes a semaphore slot before starting each task, the worker releases it, and
 * the caller then blocks until all tasks finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Syvarix{
	public partial class Verifymatch_Xh{
        public class FileHashCollector{
        	internal static ConcurrentDictionary<string,string> CollectHashesFromPattern(string pathPattern){
        		var directory = Path.GetDirectoryName(pathPattern) ?? string.Empty;
        		var patterns = Path.GetFileName(pathPattern).Split(',');
        		List<string> filePaths = new List<string>();
        		
        		foreach (var pattern in patterns){
        			// A file that matches two patterns is listed twice here, but the second TryAdd
        			// for the same key is ignored, so it yields a single entry.
        			filePaths.AddRange(Directory.GetFiles(directory, pattern.Trim(), SearchOption.AllDirectories));
        		}
                var fileHashes = new ConcurrentDictionary<string,string>();
                var startTime = DateTime.Now;
                int processedFiles = 0;
                // Half the processor count, with a floor of one: 8 processors allow 4 hashes at
                // once, and a single processor gives 0, which is raised to 1.
                int maxConcurrency = Math.Max(1, Environment.ProcessorCount / 2);
                var semaphore = new SemaphoreSlim(maxConcurrency);
                var tasks = new List<Task>();
                foreach (var filePath in filePaths){
                    // Waiting before each Task.Run blocks this loop until a running hash releases
                    // its slot, so at most maxConcurrency files are open at once.
                    semaphore.Wait();
                    tasks.Add(Task.Run(() => 
                    HashRelativeFile(filePath, fileHashes, semaphore, Verifymatch.PathBreakpoint ?? string.Empty)));
                    // This counts tasks started, not hashes that succeeded; it is read only after
                    // WaitAll returns.
                    Interlocked.Increment(ref processedFiles);
                }
                // If any hash throws, WaitAll rethrows it wrapped in an AggregateException and no
                // dictionary is returned.
                Task.WaitAll(tasks.ToArray());
                var endTime = DateTime.Now;
                ZLog.Log("Server Side Files: Playground");
                ZLog.Log($"Processed {processedFiles} files in {endTime - startTime}"); 
                ZLog.Log("Files Have Root Local Paths in a dictionary and of a Concurrent type! (You Should See this.)");
                ZLog.Log("");
                return fileHashes;
        	}

            internal static ConcurrentDictionary<string,string> CollectHashesLogged(string pathPattern){
                var directory = Path.GetDirectoryName(pathPattern) ?? string.Empty;
                var patterns = Path.GetFileName(pathPattern).Split(',');
                List<string> filePaths = new List<string>();
                foreach (var pattern in patterns){
                    // The logged line ends with the directory and trimmed pattern being searched,
                    // before the search itself runs.
                    ZLog.Log(StringDecoder.Lookup.Hx372tSCixx(-296916310 >> 5 ^ -9278387) + directory + "/" + pattern.Trim());
                    filePaths.AddRange(Directory.GetFiles(directory, pattern.Trim(), SearchOption.AllDirectories));
                }
                var fileHashes = new ConcurrentDictionary<string,string>();
                var startTime = DateTime.Now;
                int processedFiles = 0;
                int maxConcurrency = Math.Max(1, Environment.ProcessorCount / 2);
                var semaphore = new SemaphoreSlim(maxConcurrency);
                var tasks = new List<Task>();
                foreach (var filePath in filePaths){
                    semaphore.Wait();
                    tasks.Add(Task.Run(() => 
                    HashRelativeFile(filePath, fileHashes, semaphore, Verifymatch.PathBreakpoint ?? string.Empty)));
                    Interlocked.Increment(ref processedFiles);
                }
                Task.WaitAll(tasks.ToArray());
                var endTime = DateTime.Now;
                var duration = endTime - startTime;
                UnityEngine.Debug.Log("Client Side Files: Playground");
                UnityEngine.Debug.Log($"Processed {processedFiles} files in {duration}"); 
                UnityEngine.Debug.Log("Files Have Root Local Paths in a dictionary and of a Concurrent type! (You Should See this.)");
                UnityEngine.Debug.Log("");
                return fileHashes;
            }

            //Config Files
        	internal static ConcurrentDictionary<string, string> CollectHashesFromConfig(){
        		// Only *.cfg files under this one folder of the config path are hashed, searched
        		// recursively.
        		var configFiles= Directory.GetFiles(Path.Combine(Paths.ConfigPath, "hk0DaO5ClkfNfMtyyF7"), "*.cfg", SearchOption.AllDirectories);

                var maxConcurrency = Math.Max(1, Environment.ProcessorCount/2);
                var semaphore = new SemaphoreSlim(maxConcurrency);
                var greylistHashes= new ConcurrentDictionary<string,string>();
                var tasks = new List<Task>();
                foreach(var configFile in configFiles){
                	semaphore.Wait();
                	// Each worker here keys by file name alone, so cfg files sharing a name in
                	// different subfolders collapse to whichever hash is added first.
                	tasks.Add(Task.Run(() => HashFileByName(configFile, greylistHashes, semaphore)));
                }
                Task.WaitAll(tasks.ToArray());

                return greylistHashes;
        	}

        	/// <summary>
        	/// The key is the part of the path after the first occurrence of breakpoint. With an
        	/// empty breakpoint, IndexOf returns 0 and the whole path is the key.
        	/// </summary>
        	internal static void HashRelativeFile(string filePath, ConcurrentDictionary<string, string> fileHashes, SemaphoreSlim semaphore, string breakpoint){
        		try{
        			string fileHash = ComputeFileHash(filePath);
        			var relativePath = GetBasePath(filePath, breakpoint);
        			// With duplicate keys, the first task to finish wins and later ones are
        			// dropped without notice.
        			fileHashes.TryAdd(relativePath,fileHash);
        		}
        		finally{
        			// Releasing in finally frees the slot even when the file cannot be read, so
        			// the scheduling loop never waits forever on a failed hash.
        			semaphore.Release();
        		}
        	}
        	internal static void HashFileByName(string filePath, ConcurrentDictionary<string, string> fileHashes, SemaphoreSlim semaphore){
        		try{
        			string fileHash = ComputeFileHash(filePath);
        			var relativePath = Path.GetFileName(filePath);
        			fileHashes.TryAdd(relativePath,fileHash);
        		}
        		finally{
        			semaphore.Release();
        		}
        	}
        //hash Generator here
        	internal static string ComputeFileHash(string filePath){
        		// The file is opened read-only with FileShare.Read, so other readers are allowed
        		// while it is hashed, and SequentialScan suits the single forward pass.
        		using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan)){
        			byte[] buffer = new byte[512];
        			int bytesRead;
        			var algorithm = new xxHashSharp.xxHash(512);
        			// The loop hashes exactly bytesRead bytes, so a final short read adds no
        			// leftover bytes from the previous chunk.
        			while((bytesRead =stream.Read(buffer, 0, buffer.Length))>0){
        				algorithm.update(buffer, 0, bytesRead);
        			}
        			// The digest is 64 bits, so its buffer holds eight bytes.
        			byte[] hash = new byte[sizeof(long)];
        			algorithm.digest(hash, 0);
        			System.Text.StringBuilder result = new System.Text.StringBuilder();
        			foreach(byte b in hash){
        				// Each of the eight digest bytes is formatted with the same looked-up
        				// format string and appended in order.
        				result.Append(b.ToString(StringDecoder.Lookup.Hx372tSCixx(-1675864589 ^ -1675862531)));
        			}
        			return result.ToString();
        		}
        	}
            private static string GetBasePath(string fullPath, string breakpoint){
                // For "C:/x/mods/a.dll" with breakpoint "mods", IndexOf gives 5 and the key is the
                // substring from 9, "/a.dll". If the breakpoint is absent, IndexOf gives -1 and
                // the substring starts at the breakpoint length minus one.
                var index = fullPath.IndexOf(breakpoint);
                return fullPath.Substring(index+breakpoint.Length);
            }
        }
    }
}
