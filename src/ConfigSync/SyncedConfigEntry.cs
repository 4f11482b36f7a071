/*
 * Holds two values alongside whatever the base type builds from its constructor argument, and
 * exposes each value through a get and set method pair that reads or writes the field directly.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;

using GUIFramework;
using HarmonyLib;
using Syvarix;
using Steamworks;
using UnityEngine;

namespace ConfigSync{
    internal class SyncedConfigEntry : O5HNlVA5lDXWWI6AqFT.uVjj4FAC1MR6AOpJD5x{
        private MBdxI1IcP2JUop2vCtt.lkSYc5IdYqSvtLaGHUh settings;
        private RiAP8vvDvE4YJQtXcbq.iLsCkGvf04tEEbSPmia profile;
        /// <summary>
        /// The constructor is protected, so only derived types or this class can create instances,
        /// and both fields keep their default values until a setter runs.
        /// </summary>
        protected SyncedConfigEntry(OAqFay7e9qvdiuwY2FY.mwng4b7KGL2lkDEEEiY source) : base(source){}
        [System.Runtime.CompilerServices.SpecialName] public MBdxI1IcP2JUop2vCtt.lkSYc5IdYqSvtLaGHUh GetSettings() =>settings;
        /// <summary>
        /// No check is made here, so any value, null included, is stored as given and returned
        /// unchanged by the matching getter.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName] public void SetSettings(MBdxI1IcP2JUop2vCtt.lkSYc5IdYqSvtLaGHUh value) =>settings = value;

        [System.Runtime.CompilerServices.SpecialName] public RiAP8vvDvE4YJQtXcbq.iLsCkGvf04tEEbSPmia GetProfile() =>profile;
        [System.Runtime.CompilerServices.SpecialName] public void SetProfile(RiAP8vvDvE4YJQtXcbq.iLsCkGvf04tEEbSPmia value) =>profile = value;
    }
}
