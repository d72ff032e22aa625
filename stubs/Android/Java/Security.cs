// Stand-in of the Android platform: java.security signature check (SHA1withRSA over an X.509 public key), done with .NET RSA.
using System.Security.Cryptography;

namespace Java.Security
{
	public interface IPublicKey
	{
	}

	sealed class RsaPublicKey(RSA rsa) : Java.Lang.Object, IPublicKey
	{
		public RSA Rsa { get; } = rsa;
	}

	public sealed class KeyFactory : Java.Lang.Object
	{
		KeyFactory() { }

		public static KeyFactory GetInstance(string algorithm) =>
			algorithm == "RSA" ? new KeyFactory() : throw new NoSuchAlgorithmException(algorithm);

		/// <summary>Reads an X.509 SubjectPublicKeyInfo; a key that does not parse throws, as in Java.</summary>
		public IPublicKey GeneratePublic(Spec.X509EncodedKeySpec keySpec)
		{
			var rsa = RSA.Create();
			try {
				rsa.ImportSubjectPublicKeyInfo(keySpec.Encoded, out _);
			}
			catch (CryptographicException e) {
				throw new Spec.InvalidKeySpecException(e.Message);
			}
			return new RsaPublicKey(rsa);
		}
	}

	public sealed class Signature : Java.Lang.Object
	{
		readonly MemoryStream data = new();
		RSA key;

		Signature() { }

		public static Signature GetInstance(string algorithm) =>
			algorithm == "SHA1withRSA" ? new Signature() : throw new NoSuchAlgorithmException(algorithm);

		public void InitVerify(IPublicKey publicKey)
		{
			key = ((RsaPublicKey)publicKey).Rsa;
			data.SetLength(0);
		}

		public void Update(byte[] bytes) => data.Write(bytes);

		/// <summary>
		/// Java resets the signature to its just-initialised state after verify; here the buffered
		/// data stays, so a later Update appends to it.
		/// </summary>
		public bool Verify(byte[] signature) =>
			key.VerifyData(data.ToArray(), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
	}

	public class NoSuchAlgorithmException(string message) : Java.Lang.Exception(message) { }
}

namespace Java.Security.Spec
{
	public sealed class X509EncodedKeySpec(byte[] encoded) : Java.Lang.Object
	{
		public byte[] Encoded { get; } = encoded;
	}

	public class InvalidKeySpecException(string message) : Java.Lang.Exception(message) { }
}
