/*
 * Loads a key/value cache for the plugin from a file in the BepInEx config folder into a shared
 * static dictionary. LoadCache makes sure a subfolder exists and empties CacheEntries. If the file
 * at GetConfigFilePath is missing, it writes default text to it line by line. It then reads
 * whatever file is present as JSON, and a non-null result replaces CacheEntries wholesale. The
 * file name and the fixed text written or logged come from KeyDecoder.CodePointText.hMTFThxcDUX
 * applied to integer expressions, and errors inside the load are logged through ZLog rather than
 * thrown.
 */
using BepInEx;
using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;

namespace ConfigFileCache
{
	/// <summary>
	/// Only an outer holder for ConfigCache; it declares no members of its own.
	/// </summary>
	internal class CacheContainer
	{
		internal class ConfigCache
		{

			/// <summary>
			/// Resolves CacheFileName against the BepInEx config folder; because CacheFileName is a
			/// mutable static, changing it before LoadCache redirects both the default write and
			/// the read.
			/// </summary>
			internal static string GetConfigFilePath()
			{
				return Path.Combine(Paths.ConfigPath, CacheContainer.ConfigCache.CacheFileName);
			}

			internal static void LoadCache()
			{
				// Runs outside the try block, so a failure to create this folder reaches the
				// caller instead of being logged; CreateDirectory does nothing if the folder
				// already exists.
				Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, KeyDecoder.CodePointText.hMTFThxcDUX(1842468946 ^ 1842470844)));
				// Cleared before loading so that if the file cannot be read or parsed, or parses
				// to null, the cache ends up empty rather than keeping entries from an earlier
				// call.
				ConfigCache.CacheEntries.Clear();
				try
				{
					string configFilePath = ConfigCache.GetConfigFilePath();
					if (!File.Exists(configFilePath))
					{
						// Keys for the default file, plus the values of the first two; all of them
						// are only needed when the file has to be created.
						string pluginPathKey = KeyDecoder.CodePointText.hMTFThxcDUX(218685632 ^ 218686876);
						string secondKey = KeyDecoder.CodePointText.hMTFThxcDUX(997900376 ^ 997901440);
						string thirdKey = KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(-1515885533 - 1635682133) ^ 1143398568);
						string fifthKey = KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(193873377 + 1470769129) ^ 1664641274);
						string sixthKey = KeyDecoder.CodePointText.hMTFThxcDUX(309943632 ^ 309942294);
						string fourthKey = KeyDecoder.CodePointText.hMTFThxcDUX(-1798870240 ^ -1798869042);
						// The first value is a path under the BepInEx plugins folder, so the
						// written default depends on the local install location.
						string pluginPathValue = Path.Combine(Paths.PluginPath, KeyDecoder.CodePointText.hMTFThxcDUX(305839565 >> 1 ^ 152917698));
						string secondValue = KeyDecoder.CodePointText.hMTFThxcDUX(-795872942 ^ -795870800);
						// The using block flushes and closes the writer before the existence check
						// and read below, so the read sees the complete default contents.
						using (StreamWriter streamWriter = File.CreateText(configFilePath))
						{
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(306289437 << 4 ^ 605665518));
							streamWriter.WriteLine();
							streamWriter.WriteLine();
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(1109234933 - -1111902624) ^ -2073831659));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(104207103 ^ 104209255));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(-1851571806 ^ -1851570112));
							// Each entry line is a key followed by decoded separator text and, for
							// the first two entries, the value computed above.
							streamWriter.WriteLine(pluginPathKey + KeyDecoder.CodePointText.hMTFThxcDUX(-1679421559 ^ -1679424021) + pluginPathValue);
							streamWriter.WriteLine();
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(-119209611 + 1161588489) ^ 1042381332));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(~790663886 ^ -790666071));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(-1545518491 ^ -1545516825));
							streamWriter.WriteLine(secondKey + KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(1097671897 - -1683931070) ^ -1513361675) + secondValue);
							streamWriter.WriteLine();
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(-1621479573 - 1591098158) ^ 1082392311));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(-1644748168 << 4 ^ -546165412));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(-1219935452 ^ -1219934190));
							streamWriter.WriteLine(thirdKey + KeyDecoder.CodePointText.hMTFThxcDUX(~1667837439 ^ -1667835560));
							streamWriter.WriteLine();
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(74535193 ^ 74537597));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(-180956596 - 1936720024) ^ -2117674438));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(1771507934 - -909761786) ^ -1613699566));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(-1644748168 << 4 ^ -546165838));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(-748282148 ^ -748285380));
							streamWriter.WriteLine(fourthKey + KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(-(790744425)) ^ -790741383));
							streamWriter.WriteLine();
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(917691996 + -1826795062) ^ -909099742));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(-1150559424 - -32588476) ^ -1117974308));
							streamWriter.WriteLine(fifthKey + KeyDecoder.CodePointText.hMTFThxcDUX(-1783169261 ^ -1783172535));
							streamWriter.WriteLine();
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(-1261450167 ^ -1261453019));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(1842468946 ^ 1842468304));
							streamWriter.WriteLine(KeyDecoder.CodePointText.hMTFThxcDUX(-110221922 ^ -110221274));
							streamWriter.WriteLine(sixthKey + KeyDecoder.CodePointText.hMTFThxcDUX(-1126215335 ^ -1126212423));
							streamWriter.WriteLine();
						}
					}
					// Checked again rather than using else, so a file that was just written above
					// is also read in the same call.
					if (File.Exists(configFilePath))
					{
						string json = File.ReadAllText(configFilePath);
						// Newtonsoft.Json fills object values with its own types, for example
						// JObject for nested objects and long for integers, so readers of the
						// entries must expect those types.
						ConcurrentDictionary<string, object> loaded = JsonConvert.DeserializeObject<ConcurrentDictionary<string, object>>(json);
						// JSON text of null yields null here, and the cleared dictionary is kept.
						if (loaded != null)
						{
							// Swaps the reference, so code still holding the previous dictionary
							// keeps the old, cleared instance.
							ConfigCache.CacheEntries = loaded;
						}
						// Logs how many entries are now loaded; after a null parse this count is
						// zero.
						ZLog.Log(string.Format(KeyDecoder.CodePointText.hMTFThxcDUX(239121 ^ 240615), ConfigCache.CacheEntries.Count));
					}
				}
				catch (Exception ex)
				{
					// Any exception from the existence check, the write, the read or the parse
					// lands here. The four log lines report the message, stack trace, exception
					// type and inner exception, and CacheEntries stays as it was when the failure
					// happened.
					ZLog.LogError(KeyDecoder.CodePointText.hMTFThxcDUX(-1137947930 ^ -1137949454) + ex.Message);
					ZLog.LogError(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(193873377 + 1470769129) ^ 1664639972) + ex.StackTrace);
					ZLog.LogError(string.Format(KeyDecoder.CodePointText.hMTFThxcDUX(unchecked(-1637070375 + 457727982) ^ -1179342853), ex.GetType()));
					ZLog.LogError(string.Format(KeyDecoder.CodePointText.hMTFThxcDUX(-1492597442 ^ -1492595858), ex.InnerException));
				}
			}

			/// <summary>
			/// Shared static store read by callers; LoadCache clears it and may replace the
			/// instance, so a reference taken before a load can go stale.
			/// </summary>
			internal static ConcurrentDictionary<string, object> CacheEntries = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

			/// <summary>
			/// Relative file name that GetConfigFilePath combines with Paths.ConfigPath.
			/// </summary>
			internal static string CacheFileName = KeyDecoder.CodePointText.hMTFThxcDUX(~-1131247341 ^ 1131247752);
		}
	}
}
