/*
 * Checks license tokens of the form payload.signature, both parts base64url, against an Ed25519
 * public key embedded in the class. ParseAndVerify decodes both parts and checks the key id. It
 * then verifies the signature over the raw payload bytes and, only after that, trusts the claims
 * for the version, product, machine fingerprint and expiry checks. Each failure comes back as a
 * TokenResult code, and any exception is logged and reported as Malformed. LicenseTokenData
 * carries the decoded claims to the caller.
 */
using System;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Management;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace PstSearch.Core.Licensing
{
    public sealed class LicenseTokenData
    {
        public int V;
        public string Kid;
        public long Lic;
        public string Prod;
        public string Fp;
        public int Seats;
        public long Iat;
        public long Exp;
        public bool Trial;

        /// <summary>
        /// Exp holds Unix seconds. A value too large for DateTime makes AddSeconds throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public DateTime ExpUtc { get { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Exp); } }
    }

    // === LicenseToken ===
    // Token Ed25519: <payload_b64url>.<sig_b64url>.
    // Klient ufa wylacznie public key wkompilowanemu w binarke.
    public static class LicenseToken
    {
        /// <summary>
        /// Decoded on first use and then reused.
        /// </summary>
        private static byte[] _pub;
        /// <summary>
        /// A token naming any other key id is refused as UnknownKey before its signature is
        /// checked.
        /// </summary>
        private const string KnownKid = "r1"; // public key wkompilowany w tym wydaniu

        private static byte[] PublicKey
        {
            get
            {
                if (_pub == null)
                {
                    _pub = Base64Url.Decode("qvPtOJri2_5EU_K03HR3dCC0oshkmu4snpDoxo-qL5w");
                }
                return _pub;
            }
        }

        /// <summary>
        /// The data out value is set only after the signature, version, product and fingerprint
        /// checks pass. It is also set for an Expired result, so a caller can still read the claims
        /// of an expired token. The current time comes from the caller as Unix seconds.
        /// </summary>
        public static TokenResult ParseAndVerify(string token, string machineFp, long nowUnix, out LicenseTokenData data)
        {
            data = null;
            try
            {
                if (string.IsNullOrWhiteSpace(token)) return TokenResult.Missing;
                string[] parts = token.Trim().Split('.');
                // There must be exactly one dot: "a.b.c" or a token with no dot is Malformed.
                if (parts.Length != 2) return TokenResult.Malformed;

                byte[] msg = Base64Url.Decode(parts[0]);
                byte[] sig = Base64Url.Decode(parts[1]);
                // Ed25519 signatures are 64 bytes, so other lengths are refused before any crypto
                // work.
                if (sig.Length != 64) return TokenResult.Malformed;

                var ser = new JavaScriptSerializer();
                var root = ser.DeserializeObject(Encoding.UTF8.GetString(msg)) as System.Collections.Generic.Dictionary<string, object>;
                if (root == null) return TokenResult.Malformed;

                // The kid is read from the payload before it is verified and is used only to
                // refuse tokens meant for other keys.
                if (!string.Equals(Str(root, "kid"), KnownKid, StringComparison.Ordinal)) return TokenResult.UnknownKey;
                // The signature covers the decoded payload bytes, not the base64url text.
                if (!VerifySig(msg, sig)) return TokenResult.BadSignature;

                var d = new LicenseTokenData
                {
                    V = (int)Num(root, "v"),
                    Kid = Str(root, "kid"),
                    Lic = Num(root, "lic"),
                    Prod = Str(root, "prod"),
                    Fp = Str(root, "fp"),
                    Seats = (int)Num(root, "seats"),
                    Iat = Num(root, "iat"),
                    Exp = Num(root, "exp"),
                    Trial = (root.ContainsKey("trial") && root["trial"] is bool && (bool)root["trial"])
                };
                // Num returns 0 for a missing field, so a token with no v is Malformed.
                if (d.V != 1) return TokenResult.Malformed;
                if (!string.Equals(d.Prod, "pst-search", StringComparison.Ordinal)) return TokenResult.WrongProduct;
                // The fingerprint comparison ignores case, so the same hex in upper or lower case
                // matches.
                if (!string.Equals(d.Fp, machineFp, StringComparison.OrdinalIgnoreCase)) return TokenResult.WrongFingerprint;
                data = d;
                // Exp equal to nowUnix already counts as expired.
                if (d.Exp <= nowUnix) return TokenResult.Expired;
                return TokenResult.Ok;
            }
            catch (Exception ex)
            {
                Log.Write("Licencja: token - " + ex.GetType().Name);
                return TokenResult.Malformed;
            }
        }

        /// <summary>
        /// Passing false to Init puts the BouncyCastle signer into verify mode with the embedded
        /// key.
        /// </summary>
        internal static bool VerifySig(byte[] data, byte[] sig)
        {
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(PublicKey, 0));
            v.BlockUpdate(data, 0, data.Length);
            return v.VerifySignature(sig);
        }

        /// <summary>
        /// A missing or null field gives 0. A non-numeric value throws, and ParseAndVerify reports
        /// that as Malformed.
        /// </summary>
        private static long Num(System.Collections.Generic.Dictionary<string, object> o, string k)
        {
            object v;
            if (!o.TryGetValue(k, out v) || v == null) return 0;
            return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing or null field gives an empty string, so a token with no kid never matches
        /// KnownKid.
        /// </summary>
        private static string Str(System.Collections.Generic.Dictionary<string, object> o, string k)
        {
            object v;
            if (!o.TryGetValue(k, out v) || v == null) return string.Empty;
            return Convert.ToString(v);
        }
    }
}
