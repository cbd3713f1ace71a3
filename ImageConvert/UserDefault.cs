/*
 * Keeps string settings in one JSON object stored in the file usercfg under the .user folder,
 * encrypted with CryptoHelper. Shared builds one instance on first use; the constructor loads the
 * file, accepting plain JSON and rewriting it encrypted at once, or else decrypting the text
 * before parsing. SetObject changes only memory, so Flush must be called to persist changes.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace ImageConvert
{
    class UserDefault
    {
        JObject jsonObj;
        public static UserDefault instance;

        public UserDefault()
        {
            string path = PathManager.UserPathFile("usercfg");
            if (File.Exists(path))
            {
                string jsonTxt = File.ReadAllText(path);
                try
                {                   
                    // Encrypted Base64 text is not JSON, so parsing throws and the catch takes
                    // over; success here means the file was unencrypted, and Flush rewrites it
                    // encrypted.
                    jsonObj = (JObject)JsonConvert.DeserializeObject(jsonTxt);
                    Flush();
                }
                catch (System.Exception)
                {
                    // If decryption or parsing fails here, the exception escapes the constructor
                    // and Shared.
                    jsonTxt = CryptoHelper.Decrypt(jsonTxt);
                    jsonObj = (JObject)JsonConvert.DeserializeObject(jsonTxt);
                }
            }
            else
            {
                jsonObj = new JObject();
            }

        }

        public static UserDefault Shared()
        {
            if(instance == null)
            {
                instance = new UserDefault();
            }
            return instance;
        }

        public void SetObject(string key,string value)
        {
            jsonObj[key] = value;
        }

        public string ObjectForKey(string key,string defaultValue = "")
        {
            if(!jsonObj.ContainsKey(key))
            {
                return defaultValue;
            }
            // For a string stored by SetObject this returns the text itself, without JSON quotes.
            return jsonObj[key].ToString();
        }

        public void Flush()
        {
            string jsonTxt = JsonConvert.SerializeObject(jsonObj);         
            // The whole file is overwritten with the encrypted JSON of every key on each call.
            File.WriteAllText(PathManager.UserPathFile("usercfg"), CryptoHelper.Encrypt( jsonTxt));
        }



    }
}
