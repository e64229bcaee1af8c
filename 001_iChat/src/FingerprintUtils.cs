/*
 * Encrypts strings with an RSA key pair kept in the Android keystore, and hands out a decrypting
 * cipher wrapped for fingerprint authentication. Encode and GetCryptoObject each run Prepare
 * first, which loads the keystore, creates a new cipher and generates the key pair if the alias is
 * missing. InitCipher then sets up the shared cipher, either for encryption with the public key or
 * for decryption with the private key, which needs user authentication. Most failures come back as
 * null or false rather than exceptions. The Context extensions report sensor hardware and device
 * readiness without touching the keystore.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Runtime;
using Android.Security.Keystore;
using Android.Support.V4.Hardware.Fingerprint;
using Java.Security;
using Java.Security.Cert;
using Java.Security.Spec;
using Java.Util.Concurrent;
using Javax.Crypto;
using Javax.Crypto.Spec;
using System;

namespace iChat
{
	public static class FingerprintUtils
	{
		private const string TAG = "FingerprintUtils";
		private const string KEY_ALIAS = "key_for_pin";
		private const string KEY_STORE = "AndroidKeyStore";
		private const string TRANSFORMATION = "RSA/ECB/OAEPWithSHA-256AndMGF1Padding";
		/// <summary>
		/// These fields are shared by all calls and reassigned on every Prepare, so a cipher
		/// already handed out in a CryptoObject keeps its own setup.
		/// </summary>
		private static KeyStore sKeyStore;
		private static KeyPairGenerator sKeyPairGenerator;
		private static Cipher sCipher;

		/// <summary>
		/// Returns the Base64 of the RSA-OAEP ciphertext of the UTF-8 bytes, or null on any
		/// failure. That includes a null str, and plaintext over the OAEP limit, which is 190 bytes
		/// for a 2048-bit key with SHA-256.
		/// </summary>
		public static string Encode(string str)
		{
			try
			{
				if (Prepare() && InitCipher(CipherMode.EncryptMode))
				{
					return Convert.ToBase64String(sCipher.DoFinal(System.Text.Encoding.UTF8.GetBytes(str)));
				}
			}
			catch (Exception e) { }
			return null;
		}
		/// <summary>
		/// The returned cipher can decrypt only once a fingerprint scan authenticates it, because
		/// the private key requires user authentication. It returns null if setup fails.
		/// </summary>
		public static FingerprintManagerCompat.CryptoObject GetCryptoObject()
		{
			if (Prepare() && InitCipher(CipherMode.DecryptMode))
			{
				return new FingerprintManagerCompat.CryptoObject(sCipher);
			}
			return null;
		}
		private static void InitDecodeCipher(CipherMode mode)
		{
			sCipher.Init(mode, sKeyStore.GetKey(KEY_ALIAS, null));
		}
		/// <summary>
		/// The public key is rebuilt from its X.509 encoding so that encrypting does not need user
		/// authentication; only the private key is bound to it. MGF1 is named as SHA-1, as the
		/// keystore decrypts with it.
		/// </summary>
		private static void InitEncodeCipher(CipherMode mode)
		{
			var pubKey = sKeyStore.GetCertificate(KEY_ALIAS).PublicKey;
			sCipher.Init(mode, KeyFactory.GetInstance(pubKey.Algorithm).GeneratePublic(new X509EncodedKeySpec(pubKey.GetEncoded())),
				new OAEPParameterSpec("SHA-256", "MGF1", MGF1ParameterSpec.Sha1, PSource.PSpecified.Default));
		}
		/// <summary>
		/// Returns true only for encrypt or decrypt mode. Any other mode, or any exception, gives
		/// false.
		/// </summary>
		private static bool InitCipher(CipherMode mode)
		{
			try
			{
				sKeyStore.Load(null);
				switch (mode)
				{
					case CipherMode.EncryptMode:
					{
						InitEncodeCipher(mode);
						return true;
					}
					case CipherMode.DecryptMode:
					{
						InitDecodeCipher(mode);
						return true;
					}
				}
			}
			catch (Android.Security.Keystore.KeyPermanentlyInvalidatedException)
			{
				// The key is dropped after the lock screen or enrolled fingerprints change. This
				// call still returns false, and the next Prepare generates a new pair, so text
				// encoded earlier can no longer be decrypted.
				DeleteInvalidKey();
			}
			catch (Exception e) { }
			return false;
		}
		private static bool Prepare()
		{
			// The checks must run in this order: GetKey needs a loaded keystore. The chain stops
			// at the first failure.
			return GetKeyStore() && GetCipher() && GetKey();
		}
		private static bool GetKey()
		{
			try
			{
				return sKeyStore.ContainsAlias(KEY_ALIAS) || GenerateNewKey();
			}
			catch (Exception e) { }
			return false;
		}
		/// <summary>
		/// Returns true whenever a generator was obtained, even if generation threw. A missing key
		/// then surfaces as false from InitCipher.
		/// </summary>
		private static bool GenerateNewKey()
		{
			if (GetKeyPairGenerator())
			{
				try
				{
					sKeyPairGenerator.Initialize(
						new KeyGenParameterSpec.Builder(KEY_ALIAS, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
						.SetDigests(KeyProperties.DigestSha256, KeyProperties.DigestSha512)
						.SetEncryptionPaddings(KeyProperties.EncryptionPaddingRsaOaep)
						.SetUserAuthenticationRequired(true)
						.Build());
					sKeyPairGenerator.GenerateKeyPair();
				}
				catch (Exception e) { }
				return true;
			}
			return false;
		}
		private static bool GetKeyPairGenerator()
		{
			try
			{
				sKeyPairGenerator = KeyPairGenerator.GetInstance("RSA", KEY_STORE);
				return true;
			}
			catch (Exception e) { }
			return false;
		}
		private static bool GetKeyStore()
		{
			try
			{
				sKeyStore = KeyStore.GetInstance(KEY_STORE);
				sKeyStore.Load(null);
				return true;
			}
			catch (Exception e) { }
			return false;
		}
		private static void DeleteInvalidKey()
		{
			if (GetKeyStore())
			{
				try
				{
					sKeyStore.DeleteEntry(KEY_ALIAS);
				}
				catch (Exception e) { }
			}
		}
		private static bool GetCipher()
		{
			try
			{
				sCipher = Cipher.GetInstance(TRANSFORMATION);
				return true;
			}
			catch (Exception e) { }
			return false;
		}
		/// <summary>
		/// Checks only for sensor hardware, not for enrolled fingerprints.
		/// </summary>
		public static bool IsFingerprintAvaliable(this Context context)
		{
			return FingerprintManagerCompat.From(context).IsHardwareDetected;
		}
		public enum SensorState
		{
			NotSupported = 0,
			NotBlocked = 1,
			NoFingerprints = 2,
			Ready = 3
		}
		/// <summary>
		/// The checks run in order. On API 23 or later with a sensor but no secure lock screen, the
		/// result is NotBlocked even if fingerprints are enrolled, and below API 23 it is always
		/// NotSupported.
		/// </summary>
		public static SensorState GetSensorState(this Context context)
		{
			if (Build.VERSION.SdkInt >= BuildVersionCodes.M && context.IsFingerprintAvaliable())
			{
				var keyguardManager = context.GetSystemService(Context.KeyguardService).JavaCast<KeyguardManager>();
				if (!keyguardManager.IsKeyguardSecure)
					return SensorState.NotBlocked;
				if (!FingerprintManagerCompat.From(context).HasEnrolledFingerprints)
					return SensorState.NoFingerprints;
				return SensorState.Ready;
			}
			return SensorState.NotSupported;
		}
	}
}
