/*
 * Translates between the program's kind values (algorithms, attributes, digests, paddings,
 * extensions, modes, block modes, signature formats and encodings) and their
 * Metadata.ObjectIdentifier values, in both directions. The static constructor fills nine pairs of
 * static dictionaries from the constants in OidConstants, one forward and one reverse table per
 * category. Every Get method is a single indexer lookup into one of those tables. Nothing writes
 * to the tables after the constructor, so the mappings stay fixed for the life of the process, and
 * an unregistered key throws KeyNotFoundException instead of yielding a default.
 * SelectOidFromFlags is the exception: it chooses one of three fixed OIDs by testing bits in a
 * flag value rather than by looking in a table.
 */
using System.Collections.Generic;

namespace OidMapping
{
    /// <summary>
    /// Has only static members, so callers never create an instance. The runtime runs the static
    /// constructor once, before the first access to any member, so the tables are always filled
    /// before any Get method reads them.
    /// </summary>
    internal class OidMap
    {
        /// <summary>
        /// Forward table for algorithms, filled with ten entries. It is paired with OidToAlgorithm,
        /// so a round trip through both tables returns the starting value for each registered
        /// member.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<AlgorithmKind, Metadata.ObjectIdentifier> AlgorithmToOid;

        /// <summary>
        /// Reverse of AlgorithmToOid. Keys match through the Equals and GetHashCode of
        /// Metadata.ObjectIdentifier, so an OID built or parsed elsewhere finds its entry only if
        /// that type compares by value.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, AlgorithmKind> OidToAlgorithm;

        /// <summary>
        /// Holds eighteen attribute entries and follows the same two-way pairing with
        /// OidToAttribute as the algorithm tables.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<AttributeKind, Metadata.ObjectIdentifier> AttributeToOid;

        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, AttributeKind> OidToAttribute;

        /// <summary>
        /// Holds twelve digest entries, mirrored one for one in OidToDigest.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<DigestKind, Metadata.ObjectIdentifier> DigestToOid;

        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, DigestKind> OidToDigest;

        /// <summary>
        /// Holds eight padding entries, mirrored one for one in OidToPadding.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<PaddingKind, Metadata.ObjectIdentifier> PaddingToOid;

        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, PaddingKind> OidToPadding;

        /// <summary>
        /// Holds six extension entries, mirrored one for one in OidToExtension.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ExtensionKind, Metadata.ObjectIdentifier> ExtensionToOid;

        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, ExtensionKind> OidToExtension;

        /// <summary>
        /// Holds six mode entries, kept apart from the two entries in BlockModeToOid. The two kinds
        /// are looked up in different tables and never fall back to each other, so a block-mode OID
        /// passed to GetModeKind throws.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ModeKind, Metadata.ObjectIdentifier> ModeToOid;

        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, ModeKind> OidToMode;

        private static readonly System.Collections.Generic.Dictionary<BlockModeKind, Metadata.ObjectIdentifier> BlockModeToOid;

        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, BlockModeKind> OidToBlockMode;

        /// <summary>
        /// Holds three signature-format entries. The encoding tables below likewise hold three
        /// entries each.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<SignatureFormat, Metadata.ObjectIdentifier> SignatureFormatToOid;

        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, SignatureFormat> OidToSignatureFormat;

        private static readonly System.Collections.Generic.Dictionary<EncodingKind, Metadata.ObjectIdentifier> EncodingToOid;

        private static readonly System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, EncodingKind> OidToEncoding;

        /// <summary>
        /// Creates all eighteen dictionaries before filling any of them. An indexer write to a
        /// field that is still null would throw here. Any exception in this constructor aborts type
        /// initialization, and every later use of OidMap then fails with
        /// TypeInitializationException.
        /// </summary>
        static OidMap()
        {
            AlgorithmToOid = new System.Collections.Generic.Dictionary<AlgorithmKind, Metadata.ObjectIdentifier>();
            OidToAlgorithm = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, AlgorithmKind>();
            AttributeToOid = new System.Collections.Generic.Dictionary<AttributeKind, Metadata.ObjectIdentifier>();
            OidToAttribute = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, AttributeKind>();
            DigestToOid = new System.Collections.Generic.Dictionary<DigestKind, Metadata.ObjectIdentifier>();
            OidToDigest = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, DigestKind>();
            PaddingToOid = new System.Collections.Generic.Dictionary<PaddingKind, Metadata.ObjectIdentifier>();
            OidToPadding = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, PaddingKind>();
            ExtensionToOid = new System.Collections.Generic.Dictionary<ExtensionKind, Metadata.ObjectIdentifier>();
            OidToExtension = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, ExtensionKind>();
            ModeToOid = new System.Collections.Generic.Dictionary<ModeKind, Metadata.ObjectIdentifier>();
            OidToMode = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, ModeKind>();
            BlockModeToOid = new System.Collections.Generic.Dictionary<BlockModeKind, Metadata.ObjectIdentifier>();
            OidToBlockMode = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, BlockModeKind>();
            SignatureFormatToOid = new System.Collections.Generic.Dictionary<SignatureFormat, Metadata.ObjectIdentifier>();
            OidToSignatureFormat = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, SignatureFormat>();
            EncodingToOid = new System.Collections.Generic.Dictionary<EncodingKind, Metadata.ObjectIdentifier>();
            OidToEncoding = new System.Collections.Generic.Dictionary<Metadata.ObjectIdentifier, EncodingKind>();
            
            // Entries are written with the indexer rather than Add, so a repeated key silently
            // replaces the earlier value instead of throwing. If two constants in one category
            // held equal OIDs, the reverse table would keep whichever line runs last, and the
            // round trip would break for the other kind.
            AlgorithmToOid[AlgorithmKind.Algorithm01] = OidConstants.Algorithm01Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm02] = OidConstants.Algorithm02Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm03] = OidConstants.Algorithm03Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm04] = OidConstants.Algorithm04Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm05] = OidConstants.Algorithm05Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm06] = OidConstants.Algorithm06Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm07] = OidConstants.Algorithm07Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm08] = OidConstants.Algorithm08Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm09] = OidConstants.Algorithm09Oid;
            AlgorithmToOid[AlgorithmKind.Algorithm10] = OidConstants.Algorithm10Oid;
            // Repeats the forward entries with key and value swapped. Adding a member to only one
            // of the two tables makes it resolvable in one direction only.
            OidToAlgorithm[OidConstants.Algorithm01Oid] = AlgorithmKind.Algorithm01;
            OidToAlgorithm[OidConstants.Algorithm02Oid] = AlgorithmKind.Algorithm02;
            OidToAlgorithm[OidConstants.Algorithm03Oid] = AlgorithmKind.Algorithm03;
            OidToAlgorithm[OidConstants.Algorithm04Oid] = AlgorithmKind.Algorithm04;
            OidToAlgorithm[OidConstants.Algorithm05Oid] = AlgorithmKind.Algorithm05;
            OidToAlgorithm[OidConstants.Algorithm06Oid] = AlgorithmKind.Algorithm06;
            OidToAlgorithm[OidConstants.Algorithm07Oid] = AlgorithmKind.Algorithm07;
            OidToAlgorithm[OidConstants.Algorithm08Oid] = AlgorithmKind.Algorithm08;
            OidToAlgorithm[OidConstants.Algorithm09Oid] = AlgorithmKind.Algorithm09;
            OidToAlgorithm[OidConstants.Algorithm10Oid] = AlgorithmKind.Algorithm10;
            AttributeToOid[AttributeKind.Attribute01] = OidConstants.Attribute01Oid;
            AttributeToOid[AttributeKind.Attribute02] = OidConstants.Attribute02Oid;
            AttributeToOid[AttributeKind.Attribute03] = OidConstants.Attribute03Oid;
            AttributeToOid[AttributeKind.Attribute04] = OidConstants.Attribute04Oid;
            AttributeToOid[AttributeKind.Attribute05] = OidConstants.Attribute05Oid;
            AttributeToOid[AttributeKind.Attribute06] = OidConstants.Attribute06Oid;
            AttributeToOid[AttributeKind.Attribute07] = OidConstants.Attribute07Oid;
            AttributeToOid[AttributeKind.Attribute08] = OidConstants.Attribute08Oid;
            AttributeToOid[AttributeKind.Attribute09] = OidConstants.Attribute09Oid;
            AttributeToOid[AttributeKind.Attribute10] = OidConstants.Attribute10Oid;
            AttributeToOid[AttributeKind.Attribute11] = OidConstants.Attribute11Oid;
            AttributeToOid[AttributeKind.Attribute12] = OidConstants.Attribute12Oid;
            AttributeToOid[AttributeKind.Attribute13] = OidConstants.Attribute13Oid;
            AttributeToOid[AttributeKind.Attribute14] = OidConstants.Attribute14Oid;
            AttributeToOid[AttributeKind.Attribute15] = OidConstants.Attribute15Oid;
            AttributeToOid[AttributeKind.Attribute16] = OidConstants.Attribute16Oid;
            AttributeToOid[AttributeKind.Attribute17] = OidConstants.Attribute17Oid;
            AttributeToOid[AttributeKind.Attribute18] = OidConstants.Attribute18Oid;
            OidToAttribute[OidConstants.Attribute01Oid] = AttributeKind.Attribute01;
            OidToAttribute[OidConstants.Attribute02Oid] = AttributeKind.Attribute02;
            OidToAttribute[OidConstants.Attribute03Oid] = AttributeKind.Attribute03;
            OidToAttribute[OidConstants.Attribute04Oid] = AttributeKind.Attribute04;
            OidToAttribute[OidConstants.Attribute05Oid] = AttributeKind.Attribute05;
            OidToAttribute[OidConstants.Attribute06Oid] = AttributeKind.Attribute06;
            OidToAttribute[OidConstants.Attribute07Oid] = AttributeKind.Attribute07;
            OidToAttribute[OidConstants.Attribute08Oid] = AttributeKind.Attribute08;
            OidToAttribute[OidConstants.Attribute09Oid] = AttributeKind.Attribute09;
            OidToAttribute[OidConstants.Attribute10Oid] = AttributeKind.Attribute10;
            OidToAttribute[OidConstants.Attribute11Oid] = AttributeKind.Attribute11;
            OidToAttribute[OidConstants.Attribute12Oid] = AttributeKind.Attribute12;
            OidToAttribute[OidConstants.Attribute13Oid] = AttributeKind.Attribute13;
            OidToAttribute[OidConstants.Attribute14Oid] = AttributeKind.Attribute14;
            OidToAttribute[OidConstants.Attribute15Oid] = AttributeKind.Attribute15;
            OidToAttribute[OidConstants.Attribute16Oid] = AttributeKind.Attribute16;
            OidToAttribute[OidConstants.Attribute17Oid] = AttributeKind.Attribute17;
            OidToAttribute[OidConstants.Attribute18Oid] = AttributeKind.Attribute18;
            DigestToOid[DigestKind.Digest01] = OidConstants.Digest01Oid;
            DigestToOid[DigestKind.Digest02] = OidConstants.Digest02Oid;
            DigestToOid[DigestKind.Digest03] = OidConstants.Digest03Oid;
            DigestToOid[DigestKind.Digest04] = OidConstants.Digest04Oid;
            DigestToOid[DigestKind.Digest05] = OidConstants.Digest05Oid;
            DigestToOid[DigestKind.Digest06] = OidConstants.Digest06Oid;
            DigestToOid[DigestKind.Digest07] = OidConstants.Digest07Oid;
            DigestToOid[DigestKind.Digest08] = OidConstants.Digest08Oid;
            DigestToOid[DigestKind.Digest09] = OidConstants.Digest09Oid;
            DigestToOid[DigestKind.Digest10] = OidConstants.Digest10Oid;
            DigestToOid[DigestKind.Digest11] = OidConstants.Digest11Oid;
            DigestToOid[DigestKind.Digest12] = OidConstants.Digest12Oid;
            OidToDigest[OidConstants.Digest01Oid] = DigestKind.Digest01;
            OidToDigest[OidConstants.Digest02Oid] = DigestKind.Digest02;
            OidToDigest[OidConstants.Digest03Oid] = DigestKind.Digest03;
            OidToDigest[OidConstants.Digest04Oid] = DigestKind.Digest04;
            OidToDigest[OidConstants.Digest05Oid] = DigestKind.Digest05;
            OidToDigest[OidConstants.Digest06Oid] = DigestKind.Digest06;
            OidToDigest[OidConstants.Digest07Oid] = DigestKind.Digest07;
            OidToDigest[OidConstants.Digest08Oid] = DigestKind.Digest08;
            OidToDigest[OidConstants.Digest09Oid] = DigestKind.Digest09;
            OidToDigest[OidConstants.Digest10Oid] = DigestKind.Digest10;
            OidToDigest[OidConstants.Digest11Oid] = DigestKind.Digest11;
            OidToDigest[OidConstants.Digest12Oid] = DigestKind.Digest12;
            // The padding, signature-format and encoding blocks fill their reverse table first.
            // The order makes no difference because each dictionary is filled independently and
            // nothing reads them during construction.
            OidToPadding[OidConstants.Padding01Oid] = PaddingKind.Padding01;
            OidToPadding[OidConstants.Padding02Oid] = PaddingKind.Padding02;
            OidToPadding[OidConstants.Padding03Oid] = PaddingKind.Padding03;
            OidToPadding[OidConstants.Padding04Oid] = PaddingKind.Padding04;
            OidToPadding[OidConstants.Padding05Oid] = PaddingKind.Padding05;
            OidToPadding[OidConstants.Padding06Oid] = PaddingKind.Padding06;
            OidToPadding[OidConstants.Padding07Oid] = PaddingKind.Padding07;
            OidToPadding[OidConstants.Padding08Oid] = PaddingKind.Padding08;
            PaddingToOid[PaddingKind.Padding01] = OidConstants.Padding01Oid;
            PaddingToOid[PaddingKind.Padding02] = OidConstants.Padding02Oid;
            PaddingToOid[PaddingKind.Padding03] = OidConstants.Padding03Oid;
            PaddingToOid[PaddingKind.Padding04] = OidConstants.Padding04Oid;
            PaddingToOid[PaddingKind.Padding05] = OidConstants.Padding05Oid;
            PaddingToOid[PaddingKind.Padding06] = OidConstants.Padding06Oid;
            PaddingToOid[PaddingKind.Padding07] = OidConstants.Padding07Oid;
            PaddingToOid[PaddingKind.Padding08] = OidConstants.Padding08Oid;
            ExtensionToOid[ExtensionKind.Extension01] = OidConstants.Extension01Oid;
            ExtensionToOid[ExtensionKind.Extension02] = OidConstants.Extension02Oid;
            ExtensionToOid[ExtensionKind.Extension03] = OidConstants.Extension03Oid;
            ExtensionToOid[ExtensionKind.Extension04] = OidConstants.Extension04Oid;
            ExtensionToOid[ExtensionKind.Extension05] = OidConstants.Extension05Oid;
            ExtensionToOid[ExtensionKind.Extension06] = OidConstants.Extension06Oid;
            OidToExtension[OidConstants.Extension01Oid] = ExtensionKind.Extension01;
            OidToExtension[OidConstants.Extension02Oid] = ExtensionKind.Extension02;
            OidToExtension[OidConstants.Extension03Oid] = ExtensionKind.Extension03;
            OidToExtension[OidConstants.Extension04Oid] = ExtensionKind.Extension04;
            OidToExtension[OidConstants.Extension05Oid] = ExtensionKind.Extension05;
            OidToExtension[OidConstants.Extension06Oid] = ExtensionKind.Extension06;
            // Registers only two block modes. Any other block-mode value throws on lookup.
            BlockModeToOid[BlockModeKind.Block01] = OidConstants.Block01Oid;
            BlockModeToOid[BlockModeKind.Block02] = OidConstants.Block02Oid;
            OidToBlockMode[OidConstants.Block01Oid] = BlockModeKind.Block01;
            OidToBlockMode[OidConstants.Block02Oid] = BlockModeKind.Block02;
            // Registers six modes, checked against a table separate from the block modes above.
            ModeToOid[ModeKind.Mode01] = OidConstants.Mode01Oid;
            ModeToOid[ModeKind.Mode02] = OidConstants.Mode02Oid;
            ModeToOid[ModeKind.Mode03] = OidConstants.Mode03Oid;
            ModeToOid[ModeKind.Mode04] = OidConstants.Mode04Oid;
            ModeToOid[ModeKind.Mode05] = OidConstants.Mode05Oid;
            ModeToOid[ModeKind.Mode06] = OidConstants.Mode06Oid;
            OidToMode[OidConstants.Mode01Oid] = ModeKind.Mode01;
            OidToMode[OidConstants.Mode02Oid] = ModeKind.Mode02;
            OidToMode[OidConstants.Mode03Oid] = ModeKind.Mode03;
            OidToMode[OidConstants.Mode04Oid] = ModeKind.Mode04;
            OidToMode[OidConstants.Mode05Oid] = ModeKind.Mode05;
            OidToMode[OidConstants.Mode06Oid] = ModeKind.Mode06;
            OidToSignatureFormat[OidConstants.Format01Oid] = SignatureFormat.Format01;
            OidToSignatureFormat[OidConstants.Format02Oid] = SignatureFormat.Format02;
            OidToSignatureFormat[OidConstants.Format03Oid] = SignatureFormat.Format03;
            SignatureFormatToOid[SignatureFormat.Format01] = OidConstants.Format01Oid;
            SignatureFormatToOid[SignatureFormat.Format02] = OidConstants.Format02Oid;
            SignatureFormatToOid[SignatureFormat.Format03] = OidConstants.Format03Oid;
            OidToEncoding[OidConstants.Encoding01Oid] = EncodingKind.Encoding01;
            OidToEncoding[OidConstants.Encoding02Oid] = EncodingKind.Encoding02;
            OidToEncoding[OidConstants.Encoding03Oid] = EncodingKind.Encoding03;
            EncodingToOid[EncodingKind.Encoding01] = OidConstants.Encoding01Oid;
            EncodingToOid[EncodingKind.Encoding02] = OidConstants.Encoding02Oid;
            EncodingToOid[EncodingKind.Encoding03] = OidConstants.Encoding03Oid;
        }

        /// <summary>
        /// Returns the OID registered for the given algorithm. Any AlgorithmKind value outside the
        /// ten registered members throws KeyNotFoundException.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetAlgorithmOid(AlgorithmKind parameters)
        {
            return AlgorithmToOid[parameters];
        }

        /// <summary>
        /// Inverse of GetAlgorithmOid. An OID that is not one of the ten algorithm constants, such
        /// as a digest OID, throws KeyNotFoundException rather than returning a default kind, so
        /// callers that may see other OIDs must catch it.
        /// </summary>
        internal static AlgorithmKind GetAlgorithmKind(Metadata.ObjectIdentifier oid)
        {
            return OidToAlgorithm[oid];
        }

        /// <summary>
        /// Looks up one of the eighteen registered attributes. Any other value throws
        /// KeyNotFoundException.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetAttributeOid(AttributeKind parameters)
        {
            return AttributeToOid[parameters];
        }

        /// <summary>
        /// Resolves only the eighteen attribute constants. An OID from another category throws even
        /// if it is registered there.
        /// </summary>
        internal static AttributeKind GetAttributeKind(Metadata.ObjectIdentifier oid)
        {
            return OidToAttribute[oid];
        }

        /// <summary>
        /// Resolves only the six extension OIDs. An unrecognized extension OID throws instead of
        /// being reported as unknown, so a caller that must tolerate unfamiliar extensions has to
        /// handle the exception.
        /// </summary>
        internal static ExtensionKind GetExtensionKind(Metadata.ObjectIdentifier oid)
        {
            return OidToExtension[oid];
        }

        /// <summary>
        /// Returns the OID for one of the six registered extensions. Any other value throws
        /// KeyNotFoundException.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetExtensionOid(ExtensionKind parameters)
        {
            return ExtensionToOid[parameters];
        }

        /// <summary>
        /// Only the two block-mode OIDs resolve. Mode OIDs live in OidToMode and throw here.
        /// </summary>
        internal static BlockModeKind GetBlockModeKind(Metadata.ObjectIdentifier oid)
        {
            return OidToBlockMode[oid];
        }

        /// <summary>
        /// Returns one of the two block-mode OIDs. Any other value throws.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetBlockModeOid(BlockModeKind parameters)
        {
            return BlockModeToOid[parameters];
        }

        /// <summary>
        /// Resolves the six mode OIDs held in OidToMode. Block-mode OIDs are not found here.
        /// </summary>
        internal static ModeKind GetModeKind(Metadata.ObjectIdentifier oid)
        {
            return OidToMode[oid];
        }

        /// <summary>
        /// Returns the OID for one of the six registered modes. Any other value throws
        /// KeyNotFoundException.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetModeOid(ModeKind parameters)
        {
            return ModeToOid[parameters];
        }

        /// <summary>
        /// Chooses one of three fixed OIDs from the flag bits that FlagsReader reports, without
        /// consulting any table. The order of the tests decides the result when several bits are
        /// set, so it must be kept if the conditions change.
        /// </summary>
        internal static Metadata.ObjectIdentifier SelectOidFromFlags(FlagsReader parameters)
        {
            // GetFlags is called statically with the reader passed as its argument. The returned
            // int is treated below as a plain bit field.
            int flags = FlagsReader.
                GetFlags(parameters);
            
            // Tested first, so bit 0x00020000 overrides every other bit. For example, flags
            // 0x00020005 give FlagsHighBitOid, not FlagsCombinedOid.
            if ((flags & 0x00020000) == 0x00020000)
                return OidConstants.FlagsHighBitOid;
            // Requires bit 0x4 together with bit 0x1 or bit 0x2. Traced: 0x5, 0x6 and 0x7 all
            // match, while 0x4 alone, 0x3 and 0x1 do not and fall through to the default.
            if ((flags & 0x00000005) == 0x00000005 || (flags & 0x00000006) == 0x00000006)
                return OidConstants.FlagsCombinedOid;
            // Reached for zero and for every pattern not caught above, including bits the method
            // does not test, such as 0x8.
            return OidConstants.FlagsDefaultOid;
        }

        /// <summary>
        /// Returns the OID for one of the twelve registered digests. Any other value throws
        /// KeyNotFoundException.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetDigestOid(DigestKind parameters)
        {
            return DigestToOid[parameters];
        }

        /// <summary>
        /// Resolves only the twelve digest constants. An algorithm or padding OID passed here
        /// throws.
        /// </summary>
        internal static DigestKind GetDigestKind(Metadata.ObjectIdentifier oid)
        {
            return OidToDigest[oid];
        }

        /// <summary>
        /// Returns the OID for one of the eight registered paddings. Any other value throws
        /// KeyNotFoundException.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetPaddingOid(PaddingKind parameters)
        {
            return PaddingToOid[parameters];
        }

        /// <summary>
        /// Resolves only the eight padding constants. Any other OID throws KeyNotFoundException.
        /// </summary>
        internal static PaddingKind GetPaddingKind(Metadata.ObjectIdentifier oid)
        {
            return OidToPadding[oid];
        }

        /// <summary>
        /// Returns the OID for one of the three registered signature formats. Any other value
        /// throws.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetSignatureFormatOid(SignatureFormat parameters)
        {
            return SignatureFormatToOid[parameters];
        }

        /// <summary>
        /// Resolves only the three signature-format OIDs. Any other OID throws
        /// KeyNotFoundException.
        /// </summary>
        internal static SignatureFormat GetSignatureFormat(Metadata.ObjectIdentifier oid)
        {
            return OidToSignatureFormat[oid];
        }

        /// <summary>
        /// Returns the OID for one of the three registered encodings. Any other value throws.
        /// </summary>
        internal static Metadata.ObjectIdentifier GetEncodingOid(EncodingKind parameters)
        {
            return EncodingToOid[parameters];
        }

        /// <summary>
        /// Resolves only the three encoding OIDs. Any other OID throws KeyNotFoundException, so
        /// callers cannot use this method to test whether an OID is an encoding without catching
        /// the exception.
        /// </summary>
        internal static EncodingKind GetEncodingKind(Metadata.ObjectIdentifier oid)
        {
            return OidToEncoding[oid];
        }
    }
}
