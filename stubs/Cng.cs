// Remplaçant de Windows CNG sous Mono (hors Windows seulement) : Mono lève NotImplementedException
// pour CngKey.Import et ECDsaCng. Seuls les membres qu'appelle Sig sont là ; la vérification
// ECDSA P-256 est confiée au paquet BouncyCastle.Cryptography.
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    sealed class CngKeyBlobFormat
    {
        CngKeyBlobFormat() { }
        public static CngKeyBlobFormat EccPublicBlob { get; } = new CngKeyBlobFormat();
    }

    sealed class CngAlgorithm
    {
        CngAlgorithm() { }
        public static CngAlgorithm Sha256 { get; } = new CngAlgorithm();
    }

    sealed class CngKey
    {
        static readonly X9ECParameters P256 = ECNamedCurveTable.GetByName("secp256r1");
        internal ECPublicKeyParameters Public;

        // Blob public : "ECS1", longueur de clé (32), X, Y.
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (keyBlob == null || keyBlob.Length != 72 || Encoding.ASCII.GetString(keyBlob, 0, 4) != "ECS1"
                || BitConverter.ToInt32(keyBlob, 4) != 32)
                throw new CryptographicException("blob de clé ECC invalide");
            BigInteger x = new BigInteger(1, keyBlob, 8, 32), y = new BigInteger(1, keyBlob, 40, 32);
            try
            {
                ECDomainParameters domain = new ECDomainParameters(P256);
                return new CngKey { Public = new ECPublicKeyParameters(P256.Curve.ValidatePoint(x, y), domain) };
            }
            catch (ArgumentException e) { throw new CryptographicException(e.Message); }
        }
    }

    sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;
        public ECDsaCng(CngKey key) { this.key = key; }
        public CngAlgorithm HashAlgorithm { get; set; }

        // Signature brute de 64 octets (longueur vérifiée par Sig) : r puis s.
        public bool VerifyData(byte[] data, byte[] signature)
        {
            byte[] hash;
            using (SHA256 sh = SHA256.Create()) hash = sh.ComputeHash(data);
            ECDsaSigner signer = new ECDsaSigner();
            signer.Init(false, key.Public);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() { }
    }
}
