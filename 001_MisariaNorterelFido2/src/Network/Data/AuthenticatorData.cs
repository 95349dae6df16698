/*
 * Parses and rebuilds the authenticator data byte string: a 32-byte RP ID hash, one flags byte, a
 * 4-byte signature counter, then optional attested credential data and optional extensions. The
 * flag constants drive both the decode branches and the boolean properties. Decode hands the bytes
 * after the fixed header to AttestationData.Decode, then finds where extensions begin by measuring
 * the re-encoded attestation data. Encode writes the same fields back in the same order.
 */
using Misaria.Norterel.Fido2.Utils.Network;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// https://www.w3.org/TR/2019/REC-webauthn-1-20190304/#authenticator-data
    /// </summary>
    public class AuthenticatorData
    {
        /// <summary>
        /// Log.
        /// </summary>
        private static readonly log4net.ILog _Log = log4net.LogManager.GetLogger("AuthenticatorData");

        /// <summary>
        /// AttestationDataFlags
        /// </summary>
        public const byte ATTESTATION_DATA_FLAG = 0x40;

        /// <summary>
        /// ExtensionsFlag
        /// </summary>
        private const byte ExtensionsFlag = 0x80;

        /// <summary>
        /// UserPresentFlag
        /// </summary>
        public const byte USER_PRESENCE_FLAG = 0x01;

        /// <summary>
        /// UserVerifiedFlag
        /// </summary>
        private const byte UserVerifiedFlag = 0x04;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="rpIdHash">rpIdHash</param>
        /// <param name="flags">flags</param>
        /// <param name="signCount">signCount</param>
        /// <param name="attData">attData</param>
        /// <param name="extensions">extensions</param>
        public AuthenticatorData(byte[] rpIdHash, byte flags, int signCount, AttestationData attData, byte[] extensions)
        {
            // The arrays are kept as the same references that were passed in; nothing here copies
            // or checks their lengths.
            this.RpIdHash = rpIdHash;
            this.Flags = flags;
            this.SignCount = signCount;
            this.AttestationData = attData;
            this.Extensions = extensions;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public AuthenticatorData()
        {
        }

        /// <summary>
        /// RpIdHash.
        /// </summary>
        public byte[] RpIdHash { get; set; }

        /// <summary>
        /// Flags.
        /// </summary>
        public byte Flags { get; set; }

        /// <summary>
        /// SignCount.
        /// </summary>
        public int SignCount { get; set; }

        /// <summary>
        /// AttestationData.
        /// </summary>
        public AttestationData AttestationData { get; set; }

        /// <summary>
        /// Extensions.
        /// </summary>
        public byte[] Extensions { get; set; }

        /// <summary>
        /// Get bool value - is AttestationDataFlag exists?
        /// </summary>
        public bool IsAttestationDataExists 
        {
            get
            {
                // Each flag property masks one bit; for example Flags 0x45 (0x40 | 0x04 | 0x01)
                // gives attestation data, user verified and user present as true, and extensions
                // as false.
                return (Flags & ATTESTATION_DATA_FLAG) != 0;
            }
        }

        /// <summary>
        /// Get bool value - is ExtensionsFlag exists?
        /// </summary>
        public bool IsExtensionsExists
        {
            get
            {
                return (Flags & ExtensionsFlag) != 0;
            }
        }

        /// <summary>
        /// Get bool value - is UserPresentFlag exists?
        /// </summary>
        public bool UserIsPresent
        {
            get
            {
                return (Flags & USER_PRESENCE_FLAG) != 0;
            }
        }

        /// <summary>
        /// Get bool value - is UserVerifiedFlag exists?
        /// </summary>
        public bool UserIsVerified
        {
            get
            {
                return (Flags & UserVerifiedFlag) != 0;
            }
        }


        /// <summary>
        /// decode authData byte array.
        /// </summary>
        /// <param name="authData">authData</param>
        /// <returns>AttestationData</returns>
        public static AuthenticatorData Decode(byte[] authData)
        {
            // 37 is the fixed header: 32 hash bytes + 1 flags byte + 4 counter bytes. Anything
            // shorter throws before any slicing.
            if (authData.Length < 37) { throw new ArgumentException("Invalid input"); }

            // Bytes 0–31 are the hash, byte 32 the flags, and bytes 33–36 the counter, which is
            // read through NetworkEndianUtils.
            var rpIdHash = authData.Take(32).ToArray();
            var flags = authData[32];
            var signCount = NetworkEndianUtils.ToInt32(authData.Skip(33).Take(4).ToArray());
            int pointer = 37;

            AttestationData attData = null;
            if ((flags & ATTESTATION_DATA_FLAG) != 0)
            {
                _Log.Debug("AttestationDataFlag exists.");
                // The attestation parser receives every byte after the header, extensions
                // included, so it has to stop at the end of its own structure.
                attData = AttestationData.Decode(authData.Skip(pointer).ToArray());
                _Log.Debug("Finish read attData.");
            }

            byte[] extObj = null;
            if ((flags & ExtensionsFlag) != 0)
            {
                _Log.Debug("ExtensionsFlag exists.");
                // Extensions begin right after the attestation data. Their offset is 37 plus the
                // length of attData re-encoded, or 37 when there is no attestation data; for
                // example a 100-byte encoding puts start at 137.
                var start = pointer + (attData?.Encode()?.Length ?? 0);
                _Log.Debug("start is " + start.ToString());
                // When the extensions flag is set but no bytes remain after start, Extensions
                // stays null and no error is raised.
                if (authData.Length > start)
                {
                    _Log.Debug("Extensions data exists.");
                    extObj = authData.Skip(start).ToArray();
                }
            }
            return new AuthenticatorData(rpIdHash, flags, signCount, attData, extObj);
        }

        /// <summary>
        /// encode.
        /// </summary>
        /// <returns>byte array.</returns>
        public byte[] Encode()
        {
            // Writes the fields in the same order Decode reads them. The optional parts are
            // appended only when non-null, and flags are not changed to match.
            var list = new List<byte>();
            list.AddRange(this.RpIdHash);
            list.Add(this.Flags);
            list.AddRange(NetworkEndianUtils.Serialize(this.SignCount));
            if (this.AttestationData != null) { list.AddRange(this.AttestationData.Encode()); }
            if (this.Extensions != null) { list.AddRange(this.Extensions); }

            return list.ToArray();
        }

    }
}
