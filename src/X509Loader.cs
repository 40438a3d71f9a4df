/*
 * Replaces Mono's private user certificate store with one under the app's persistent data folder,
 * found and set through reflection. It then adds three bundled certificates and sets the padding
 * of one AES provider instance. Load returns true only when the store field was set; missing types
 * or fields, and any exception, give false.
 */
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using Lib.Core.Logging;
using System.Reflection;
using System.Security.Cryptography;

public class X509Loader
{
    private static Logger log = Log.GetLoggerForClass(typeof(X509Loader));

    public static bool Load()
    {
		try
		{
			log.Info("Loading store manager type");
			System.Type storeManager = System.Type.GetType("Mono.Security.X509.X509StoreManager, Mono.Security");
			if (storeManager != null)
			{
				log.Info("Loading X509Stores type");
				System.Type userStores = System.Type.GetType("Mono.Security.X509.X509Stores, Mono.Security");
				if (userStores != null)
				{
					log.Info("Getting constructor for userStores");
					// Takes the first non-public instance constructor; if there is none, the
					// indexing throws and the catch returns false.
					ConstructorInfo constructor = userStores.GetConstructors( BindingFlags.NonPublic | BindingFlags.Instance )[ 0 ];
					
					
					if (constructor != null)
					{
						log.Info("Creating new instance of UserStore");
						string persistentDataPath = UnityEngine.Application.persistentDataPath;
						// The new store is rooted at a "cert" folder under persistentDataPath.
						object instance = constructor.Invoke(new string[]{Path.Combine(persistentDataPath, "cert")});

						log.Info("Getting _userStore field");
						FieldInfo field = storeManager.GetField("_userStore", BindingFlags.Static | BindingFlags.NonPublic);
						if (field != null)
						{
							log.Info("Setting userStores to the streaming assets folder");
						    // The field is static, hence the null target; certificates are added
						    // only after this swap succeeds.
						    field.SetValue(null, instance);

							// add the root certificate to the user store
							AddToStore("Security/DigiCertHighAssuranceCA-3.crt", StoreName.CertificateAuthority);
							// Two certificates go to the intermediate authority store and one to
							// the root store.
							AddToStore("Security/DigiCertCA-SHA2.crt", StoreName.CertificateAuthority);
							AddToStore("Security/DigiCertHighAssuranceEVRootCA.crt", StoreName.Root);

							// update the AES padding if it exists (iPhone Fix)
							object obj = CryptoConfig.CreateFromName("System.Security.Cryptography.AesCryptoServiceProvider, System.Core");
							if (obj != null)
							{
								log.Info("Created AES");
								FieldInfo paddingValueField = obj.GetType().GetField("PaddingValue", BindingFlags.Instance | BindingFlags.NonPublic);
								if (paddingValueField != null)
								{
									log.Info("Got padding Value");
									// Only this created instance has its private padding field set
									// to None; if the type or field is absent, the step is skipped
									// and Load still returns true.
									paddingValueField.SetValue(obj, PaddingMode.None);
								}
							}
							
							return true;
						}
					}
				}
			}
		}
		catch (System.Exception e)
		{
			log.Error(e);
		}
		
		return false;
    }
	
	private static void AddToStore(string fileName, StoreName storeName)
	{
		log.Info("AddToStore - ", fileName, " to store ", storeName);
		
		// load up the root certificate
		log.Info("Loading root certificate from assets");
		UnityEngine.TextAsset rootCert = (UnityEngine.TextAsset)UnityEngine.Resources.Load(fileName);
		
		// create a new certificate based on the bytes we read
		log.Info("Creating X509 certificate from root cert bytes");
		// A missing resource or unreadable bytes throw here, outside the local try, so the
		// exception reaches Load's catch, which returns false.
		X509Certificate2 cert = new X509Certificate2(rootCert.bytes);
		
		// load up the user store
		log.Info("Creating root store for CurrentUser");
		X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
		
		// open the root store for reading and writing
		log.Info("Opening root store with ReadWrite permissions");
		store.Open(OpenFlags.ReadWrite);
		
		try
		{
			log.Info("Adding root certificate to the store");
			store.Add(cert);
		}
		catch (System.Exception e)
		{
			// A failed Add is reported remotely but not rethrown, so the store is still closed and
			// Load carries on.
			log.Remote("FAILED TO WRITE TO USER_STORE", "X509Loader::AddToStore failed adding ", fileName, " to store ", storeName, ". Exception: ", e);
		}
		
		log.Info("Closing the root store");
		store.Close();
	}
}
