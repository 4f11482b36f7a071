/*
 * Decides whether a client's file hashes match the server's, after removing every entry whose hash
 * value also appears in a greylist. Compare logs which entries exist on only one side when the
 * filtered counts differ, or each key whose hash disagrees when they are equal. CheckHashesAsync
 * reads the client map from a package, rebuilds the server and greylist maps from disk on each
 * call, and passes all three to Compare.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Syvarix{
    public partial class Verifymatch_Xh{
        public class HashComparer{
            internal static bool Compare(ConcurrentDictionary<string,string> clientHashes, ConcurrentDictionary<string,string> serverHashes, ConcurrentDictionary<string,string> greylistHashes){
                // Differing counts always fail; equal counts still need the per-key check below,
                // since the key sets or values may differ.
                if(FilterGreylisted(clientHashes,greylistHashes).Count != FilterGreylisted(serverHashes,greylistHashes).Count){
                    // Except compares whole key-value pairs, so a file present on both sides with
                    // a different hash shows up in both lists, not only missing files.
                    var serverOnly= FilterGreylisted(serverHashes,greylistHashes).Except(FilterGreylisted(clientHashes,greylistHashes)).ToList();
                    var clientOnly=FilterGreylisted(clientHashes,greylistHashes).Except(FilterGreylisted(serverHashes,greylistHashes)).ToList();
                    int index = 0;
                    if(serverOnly.Any()){
                        index =1;
                        ZLog.Log(StringDecoder.Lookup.Hx372tSCixx(-827309010 ^ -827306952));
                        foreach(var entry in serverOnly){
                            ZLog.Log($"{index++}. {entry.Key}");
                        }
                    }
                    if(clientOnly.Any()){
                        index =1;
                        ZLog.Log(StringDecoder.Lookup.Hx372tSCixx(unchecked(-515434376 - -814733586) ^ 299301324));
                        foreach(var entry in clientOnly){
                            ZLog.Log($"{index++}. {entry.Key}");
                        }
                    }

                    return false;
                }else{
                    var full = true;
                    var clientNoGreylistHashes = FilterGreylisted(clientHashes,greylistHashes);
                    var serverNoGreylistHashes = FilterGreylisted(serverHashes,greylistHashes);

                    foreach (var pair in clientNoGreylistHashes){
                        // A key missing on the server also fails; serverValue is then null and is
                        // logged as empty.
                        if(!serverNoGreylistHashes.TryGetValue(pair.Key, out var serverValue) || serverValue != pair.Value){
                            ZLog.Log($"{StringDecoder.Lookup.Hx372tSCixx(-1355592688 ^ -1355594640)}{pair.Key}{StringDecoder.Lookup.Hx372tSCixx(-184010837 ^ -184008739)}{pair.Value}{StringDecoder.Lookup.Hx372tSCixx(-1355592688 ^ -1355594620)}{serverValue}{StringDecoder.Lookup.Hx372tSCixx(~-2126418785 ^ 2126420946)}");
                            full =false;
                        }
                    }
                    return full;
                }
            }
            internal static ConcurrentDictionary<string,string>FilterGreylisted(ConcurrentDictionary<string,string> hashes, ConcurrentDictionary<string,string> greylist){
                var filteredHashes = new ConcurrentDictionary<string,string>();
                foreach (var hashEntry in hashes){
                    // Greylisting matches by hash value, not by path: a file anywhere whose
                    // contents hash the same as any greylisted config is dropped from the check.
                    if(!ContainsValue(hashEntry.Value,greylist)){
                        filteredHashes.TryAdd(hashEntry.Key, hashEntry.Value);
                    }
                }
                return filteredHashes;
            }
            internal static bool ContainsValue(string value, ConcurrentDictionary<string,string> greylist){
                // Linear scan of the greylist for each entry, so filtering costs entries times
                // greylist size; Compare repeats the filter up to six times.
                foreach(var entry in greylist){
                    if(entry.Value == value){
                        return true;
                    }
                }
                return false;
            }
            internal static (ConcurrentDictionary<string, string> ServerHashes, ConcurrentDictionary<string, string> Greylist) LoadHashes(){
                Directory.CreateDirectory(Path.Combine(BepInEx.Paths.ConfigPath,StringDecoder.Lookup.Hx372tSCixx(1224293062 ^ 1224293652)));
                // Server hashes come from a pattern built by formatting a cached config entry into
                // a looked-up template; the indexer fails if that entry is missing.
                var serverHashes = FileHashCollector.CollectHashesFromPattern(string.Format(StringDecoder.Lookup.Hx372tSCixx(-737950641 << 5 ^ -2139582592),ConfigFileCache.CacheContainer.ConfigCache.CacheEntries[StringDecoder.Lookup.Hx372tSCixx(-1796099077 ^ -1796097213)]));
                var greylistHashes = FileHashCollector.CollectHashesFromConfig();
                return (serverHashes,greylistHashes);
            }
            public async Task RunHashesCheckAsync(){
                // The loaded hashes are discarded; awaiting this only runs the collection and
                // surfaces any exception.
                await Task.Run(() => LoadHashes());
            }
            internal static async Task<bool> CheckHashesAsync(ZPackage pkg){
                // The package must hold a byte array at its current read position, written in the
                // layout DeserializeHashDictionary expects.
                var clientHashesBytes = pkg.ReadByteArray();
                var clientHashes = Verifymatch_CUtils.DeserializeHashDictionary(clientHashesBytes);
                ZLog.Log(StringDecoder.Lookup.Hx372tSCixx(-827309010 ^ -827306784));
                // Hashing runs on a pool thread so the caller is not blocked while every server
                // file is reread.
                var check = await Task.Run(() => LoadHashes());
                return Compare(clientHashes, check.ServerHashes, check.Greylist);
            }
        }
    }
}
