/*
 * Keeps a string-to-string store as one JSON object in an encrypted file in the app's local
 * folder. Each save reads the whole object through loadObj, changes one key and rewrites the file
 * through saveObj; load and matchPrefix only read it. serialize and deserialize separately convert
 * objects to and from JSON text with the data-contract serializer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Json;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MelriMex
{
	internal sealed class Local
	{
		internal const string PERSISTENT = "persistent.dat";
		
		internal static StorageFolder folder()
		{
			return ApplicationData.Current.LocalFolder;
		}
		
		internal static IBuffer getFileBuffer(StorageFile file)
		{
			return AsyncHelper.it<IBuffer>(FileIO.ReadBufferAsync(file));
		}
		
		internal static IBuffer getFileBuffer(string file_name)
		{
			return getFileBuffer(AsyncHelper.it<StorageFile>(folder().GetFileAsync(file_name)));
		}
		
		private static void saveObj(JsonObject o)
		{
			var sf = AsyncHelper.it<StorageFile>(folder().CreateFileAsync(PERSISTENT, CreationCollisionOption.ReplaceExisting));
			// The descriptor binds the protected bytes to the current user; loadObj unprotects
			// with a parameterless provider, which takes the descriptor from the protected data
			// itself.
			var provider = new DataProtectionProvider("LOCAL=user");
			var buffer = AsyncHelper.it<IBuffer>(provider.ProtectAsync(CryptographicBuffer.CreateFromByteArray(System.Text.Encoding.UTF8.GetBytes(o.Stringify()))));
			FileIO.WriteBufferAsync(sf, buffer).AsTask().Wait();			
		}
	
		private static JsonObject loadObj()
		{
			// OpenIfExists creates an empty file on first use, so a missing store reads as zero
			// bytes and becomes an empty object.
			var sf = AsyncHelper.it<StorageFile>(folder().CreateFileAsync(PERSISTENT, CreationCollisionOption.OpenIfExists));
			var buffer = getFileBuffer(sf);
			JsonObject o = null;
			if (buffer.Length > 0)
			{
				var provider = new DataProtectionProvider();
				string s = new string(System.Text.Encoding.UTF8.GetChars(AsyncHelper.it<IBuffer>(provider.UnprotectAsync(buffer)).ToArray()));
				o = JsonObject.Parse(s);
			}
			else
			{
				o = new JsonObject();
			}
			return o;
		}
		
		internal static string serialize(object obj)
        {
			using (var memoryStream = new System.IO.MemoryStream())
			{
				var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(obj.GetType());
				serializer.WriteObject(memoryStream, obj);
				byte[] b = memoryStream.ToArray();
				return System.Text.Encoding.UTF8.GetString(b, 0, b.Length);
			}
		}
		
		internal static T deserialize<T>(string s)
		{
			using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(s)))
			{
				var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
				return (T)serializer.ReadObject(ms);
			}
		}
	
		/// <summary>
		/// A null key wipes the store by writing an empty object; a null value deletes the key;
		/// otherwise the value replaces any old one. Errors are logged and rethrown.
		/// </summary>
		internal static void save(string key, string value)
		{
			try {
				JsonObject o = null;
				if (key != null)
				{
					o = loadObj();
					o.Remove(key);

					if (value != null)
						o.Add(key, JsonValue.CreateStringValue(value));
				}
				else
				{
					o = new JsonObject();
				}

				saveObj(o);
			}
			catch (Exception e)
			{
				Log.vl(null, e.ToString());
				throw;
			}
		}
		
		/// <summary>
		/// Any failure, such as a missing key or an unreadable file, is logged and null is returned
		/// instead of throwing.
		/// </summary>
		internal static string load(string key)
		{
			string value = null;
			try {
				var o = loadObj();
				value = o.GetNamedString(key);
			}
			catch (Exception e)
			{
				Log.vl(null, e.ToString());
			}
			return value;
		}
		
		/// <summary>
		/// On failure the error is logged and the keys gathered up to that point are returned.
		/// </summary>
		internal static List<string> matchPrefix(string prefix)
		{
			var list = new List<string>();
			try 
			{
				var o = loadObj();
				
				foreach (string k in o.Keys)
				{
					if (k.StartsWith(prefix))
					{
						list.Add(k);
					}
				}
			}
			catch (Exception e)
			{
				Log.vl(null, e.ToString());
			}
			return list;
		}		
	}
}
