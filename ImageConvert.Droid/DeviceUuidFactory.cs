/*
 * Keeps one device identifier per app install in a static field that every instance shares. The
 * constructor checks shared preferences first, then an encrypted file in the Personal folder. Only
 * if both are empty does it hash the Android ID or make a random UUID, which it saves encrypted to
 * that file. A value from the file or a new one is then written to preferences. getUuid only reads
 * the static field, so it returns null until a constructor has run.
 */
using System;
using System.Text;
using Android.Content;
using Android.Provider;
using Java.IO;
using Java.Lang;
using Java.Util;

namespace ImageConvert.Droid
{

	public class DeviceUuidFactory
	{
		protected static string PREFS_FILE = "dev_id.xml";
		protected static string DEVICE_UUID_FILE_NAME = ".dev_id.txt";
		protected static string PREFS_DEVICE_ID = "dev_id";
		protected static string KEY = "CHANGEME";
		/// <summary>
		/// Shared by all instances; once it is set, later constructors skip every lookup.
		/// </summary>
		protected static UUID uuid;

		public DeviceUuidFactory(Context context)
		{
			if(uuid == null )
			{
				if(uuid == null)
				{
                    ISharedPreferences prefs = context.GetSharedPreferences(PREFS_FILE, 0);
					// A missing preference gives the empty default, so the empty check decides
					// whether an ID was stored.
					string id = prefs.GetString(PREFS_DEVICE_ID, "");
					if (id != null && id != "")
					{
						// Use the ids previously computed and stored in the prefs file     

						uuid = UUID.FromString(id);
					}
					else
					{
						// Gives null when the folder or file is absent, or when reading it throws
						// a Java exception.
						string deviceUuid = recoverDeviceUuidFromSD();
						if (deviceUuid != null)
						{
							uuid = UUID.FromString(deviceUuid);
						}
						else
						{
							// Get the android_id
                            string androidId = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.AndroidId);

							try
							{
								// Any Android ID other than this one fixed string is hashed into a
								// name-based UUID, so the same device keeps giving the same value;
								// that string gets a random UUID instead.
								if (!("9774d56d682e549c").Equals(androidId))
								{
                                    
									uuid = UUID.NameUUIDFromBytes(Encoding.UTF8.GetBytes(androidId));
                                    try
                                    {
                                        // The file holds the DES-encrypted Base64 text, not the
                                        // plain UUID; a failed write is only logged.
                                        saveDeviceUuidToSD(EncryptUtils.EncryptDES(uuid.ToString(), KEY));                                        
                                    }
                                    catch (Java.Lang.Exception  e)
                                    {
                                        e.PrintStackTrace();
                                    }

								}
								else
								{
									uuid = UUID.RandomUUID();
									try
									{
                                        
										saveDeviceUuidToSD(EncryptUtils.EncryptDES(uuid.ToString(), KEY));
									}
									catch (Java.Lang.Exception  e)
									{
										e.PrintStackTrace();
									}
								}
							} catch (UnsupportedEncodingException e)
							{
								throw new RuntimeException(e);
							}
						}
						// Write the value out to the prefs file

                        var editor = prefs.Edit();
					    // Reached for both a recovered and a new UUID, so a value restored from
					    // the file is put back into preferences.
					    editor.PutString(PREFS_DEVICE_ID, uuid.ToString());
                        editor.Commit();

					}
				}
			}
		}

		private static string recoverDeviceUuidFromSD()
		{
			try
			{
                string rootLocal = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                File root = new File(rootLocal);
				File uuidFile = new File(root, DEVICE_UUID_FILE_NAME);
				if (!root.Exists() || !uuidFile.Exists())
				{
					return null;
				}
                FileReader reader = new FileReader(uuidFile);
				Java.Lang.StringBuilder builder = new Java.Lang.StringBuilder();

                char[] cs = new char[100];
				int len;
				while ((len = reader.Read(cs)) > 0)
					builder.Append(cs, 0, len);
				reader.Close();
                // Parsing the decrypted text checks that it is a UUID before it is returned as a
                // string.
                UUID uuid = UUID.FromString(EncryptUtils.DecryptDES(builder.ToString(), KEY));
				return uuid.ToString();
			}
			catch (Java.Lang.Exception  e)
			{
				e.PrintStackTrace();
				return null;
			}
		}
		private static void saveDeviceUuidToSD(string uuid)
		{
            System.String rootLocal = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            File root = new Java.IO.File(rootLocal);

            File uuidFile = new File(root, DEVICE_UUID_FILE_NAME);
			// An existing file is never overwritten, so the first value saved is the one recovered
			// later.
			if (uuidFile != null && !uuidFile.Exists())
			{

				try
				{
					OutputStreamWriter writer = new OutputStreamWriter(new System.IO.FileStream(uuidFile.AbsolutePath, System.IO.FileMode.OpenOrCreate), "utf-8");
					try
					{
						writer.Write(uuid);
						writer.Flush();
						writer.Close();
					}
					catch (IOException e)
					{
						e.PrintStackTrace();
					}
				}
				catch (UnsupportedEncodingException e)
				{
					e.PrintStackTrace();
				}
				catch (FileNotFoundException e)
				{
					e.PrintStackTrace();
				}
			}
		}

		public static UUID getUuid()
		{
			return uuid;
		}
	}
}
