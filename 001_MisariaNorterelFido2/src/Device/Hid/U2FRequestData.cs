/*
 * Describes CTAP1 (U2F) raw messages. The request classes keep CLA and P2 at zero, take INS from
 * U2FCommand and, for authentication, take P1 from the control byte, then serialize through the
 * shared APDU extension. The response classes slice the raw reply bytes into fields on every
 * property read. U2FDeviceBogusAuthenticateRequest sends a registration with a fixed 64-byte
 * payload.
 */
using Misaria.Norterel.Fido2.Utils.Serialize;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using log4net;
using Misaria.Norterel.Fido2.Utils.Network;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public class U2FRequestData : IApduDeviceRequestData
    {
        public virtual byte Cla => 0x0;
        /// <summary>
        /// INS is derived from U2FCommand, which subclasses override, so it cannot be set directly.
        /// </summary>
        public byte Ins => (byte)U2FCommand;
        public virtual byte Parameter1 => 0x0;
        public virtual byte Parameter2 => 0x0;
        public virtual byte[] Payload { get; set; } = null;
        public virtual U2FCommands U2FCommand { get; protected set; }

        public byte[] GetByteArray()
        {
            return ApduDeviceRequestDataExt.GetByteArray(this);
        }
    }

    public class U2FRegisterRequestData : U2FRequestData
    {
        public override U2FCommands U2FCommand => U2FCommands.U2FRegister;
    }

    public class U2FAuthenticateRequestData : U2FRequestData
    {
        public override U2FCommands U2FCommand => U2FCommands.U2FAuthenticate;
        /// <summary>
        /// The authentication control byte is sent in P1; P2 stays zero.
        /// </summary>
        public override byte Parameter1 => (byte)ControlByte;

        public virtual U2FAuthenticateControlByte ControlByte { get; set; }
    }

    public class U2FDeviceRegisterResponse
    {
        public HidResponseStatus ResponseCode { get; set; } = HidResponseStatus.SwUnknown;
        public byte[] RegistrationData { get; set; }
        /// <summary>
        /// Layout: byte 0 is reserved, bytes 1–65 hold the 65-byte public key, and byte 66 holds
        /// the key-handle length L. The L handle bytes start at offset 67, followed by the
        /// certificate and then the signature.
        /// </summary>
        public byte[] UserPublicKey { get => RegistrationData.Skip(1).Take(65).ToArray(); }
        public byte[] KeyHandle { get => RegistrationData.Skip(67).Take(RegistrationData[66]).ToArray(); }
        public X509Certificate AttestationCertificate { 
            get 
            {
                var handleLen = RegistrationData[66];
                // All bytes after the key handle, including the signature, are passed to
                // X509Certificate to parse the certificate.
                return new X509Certificate(RegistrationData.Skip(67 + handleLen).ToArray());
            }
        }
        public byte[] Signature
        {
            get
            {
                var handleLen = RegistrationData[66];
                // The certificate length comes from re-exporting it. With L = 64 and a 300-byte
                // certificate, the signature starts at 67 + 64 + 300 = 431. Each read parses the
                // certificate again.
                return RegistrationData.Skip(67 + handleLen + AttestationCertificate.Export(X509ContentType.Cert).Length).ToArray();
            }
        }
    }

    /// <summary>
    /// Raw authentication reply: byte 0 is user presence, bytes 1–4 are the counter, and the
    /// signature starts at byte 5.
    /// </summary>
    public class U2FDeviceAuthenticateResponse
    {
        public HidResponseStatus ResponseCode { get; set; } = HidResponseStatus.SwUnknown;
        public byte[] Signature
        {
            get
            {
                // Needs at least one signature byte after the 5-byte prefix; otherwise returns
                // null.
                if (MessageResponse == null || MessageResponse.Length < 6)
                {
                    return null;
                }
                return MessageResponse.Skip(5).ToArray();
            }
        }

        public int Counter
        {
            get
            {
                // -1 marks a reply too short to hold the counter. A null or empty reply gives user
                // presence 0.
                if (MessageResponse == null || MessageResponse.Length < 5)
                {
                    return -1;
                }

                return MessageResponse.Skip(1).Take(4).ToArray().ToInt32();
            }
        }

        public byte UserPresence
        {
            get
            {
                if (MessageResponse == null || MessageResponse.Length == 0)
                {
                    return 0;
                }
                return MessageResponse[0];
            }
        }

        public byte[] MessageResponse { get; set; }
    }

    /// <summary>
    /// ダミーのU2F認証リクエストのデータを作成クラス。
    /// Windows10アプリが繋がっていてミューテックスが保持されている場合、相手に認証ダイアログを表示させるためのもの。
    /// </summary>
    public class U2FDeviceBogusAuthenticateRequest : U2FRequestData
    {
        private static readonly log4net.ILog _Log = log4net.LogManager.GetLogger("U2FDeviceBogusAuthenticateRequest");

        /// <summary>
        /// The command sent is U2F register, with the fixed parameters below as its payload.
        /// </summary>
        public override U2FCommands U2FCommand => U2FCommands.U2FRegister;


        public override byte[] Payload
        {
            get
            {

                // Built fresh on each read: a 32-byte challenge parameter followed by a 32-byte
                // application parameter, 64 bytes in all. GetByteArray puts these after a 7-byte
                // header.
                List<byte> byteList = new List<byte>();

                var challengeParam    = new byte[] { 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42 }; // 32byte fill 0x42
                var applicationParam  = new byte[] { 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41 }; // 32byte fill 0x41

                byteList.AddRange(challengeParam);
                byteList.AddRange(applicationParam);

                _Log.Debug("ChallengeParam:" + BitConverter.ToString(challengeParam));
                _Log.Debug("ApplicationParam:" + BitConverter.ToString(applicationParam));

                return byteList.ToArray();
            }

            set
            {
                // Rejecting writes keeps the payload fixed, including against object initializers.
                throw new InvalidOperationException("Payload is fixed.");
            }
        }


    }
}
