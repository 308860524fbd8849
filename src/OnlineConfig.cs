using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace YanlisDefteri
{
    /// <summary>
    /// Online review settings of one profile root, kept in Root/baglanti.xml. The API key is stored
    /// only in protected form, bound to the current user account.
    /// </summary>
    public class OnlineConfig
    {
        [XmlIgnore] public string Root;
        public string Model = "gpt-4.1-mini";
        public bool Enabled;
        /// <summary>
        /// Address of the Responses API that OnlineRecognizer posts to.
        /// </summary>
        public string Endpoint = "https://api.openai.com/v1/responses";
        public string EncryptedKey = "";
        [XmlIgnore] public bool HasKey { get { return !string.IsNullOrEmpty(EncryptedKey); } }
        /// <summary>
        /// An empty key removes the stored one.
        /// </summary>
        public void SetKey(string key)
        {
            EncryptedKey = string.IsNullOrEmpty(key) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        }
        public string GetKey()
        {
            return HasKey ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(EncryptedKey), null, DataProtectionScope.CurrentUser)) : "";
        }
        public OnlineConfig Copy() { return new OnlineConfig { Root = Root, Model = Model, Enabled = Enabled, EncryptedKey = EncryptedKey, Endpoint = Endpoint }; }
        public void Save()
        {
            Directory.CreateDirectory(Root);
            using (FileStream stream = File.Create(Path.Combine(Root, "baglanti.xml")))
                new XmlSerializer(typeof(OnlineConfig)).Serialize(stream, this);
        }
        /// <summary>
        /// Defaults are returned when the file does not exist yet.
        /// </summary>
        public static OnlineConfig Load(string root)
        {
            string path = Path.Combine(root, "baglanti.xml");
            OnlineConfig config = new OnlineConfig();
            if (File.Exists(path))
                using (FileStream stream = File.OpenRead(path))
                    config = (OnlineConfig)new XmlSerializer(typeof(OnlineConfig)).Deserialize(stream);
            config.Root = root;
            return config;
        }
    }
}
