using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Miqat
{
    /// <summary>
    /// Trusted self-update. The feed is signed, and this program carries only the public half of the key, so it
    /// believes only a feed that key signed. The downloaded installer is checked against the size and the hash
    /// inside the signed feed. Anything that fails is discarded.
    /// </summary>
    public class UpdateInfo
    {
        public string Version;
        public string File;      // file name; the feed lives beside the installer and names no address
        public string Sha256;
        public string Notes;
        public long Size;
    }

    internal static class UpdateKey
    {
        // 2048-bit public key; it can verify a signature and do nothing else.
        public const string Modulus = "of2r31g15CxeY75hs7kj8vZOg3+KCxkpeNh2eVPqK/BJTOx+yu3lBWqy7JZ99yv69G6QjI1N6mTIHEnLiSuZeNm1tPBCE7XOdazIwVwKRVd6C2j/huW/1zHcHpmvNJRWtyh8ym2kZiyIMdZ1v0iO7HFnkpXeLF7ZKQXzl8m19v1YKaanffkU5vvcteOnBKnWyMUzhjG5mdyeSj8ypCp+6H8owZUDCNKvUXfpP/D8Fo/zoOuyKwm1+/7RzXjthUR2c/2wpri8ZKtatszhMYkxBfkAMkSYry9v9AYG7t1QFa+KHYkhWlxUjYUBz+d9ge3z9RBjG/WeRkcwuBWcO1T3uI/NszON2G1JDpK+6JnpTxGK1+LT4OmCsUAi962+x+y9oT7g0+xBy7pkl32ECDTx2Jf67x6xsAy2Rdr/ZU6p7gi91i7rJVsSzjbAFhFk7npIRUYOZjL7FYsjrMsEizVx7w9WOabiXjKmXyBM0MlMvc6EASHpqLoBAYnUq+iYIcBN";
        public const string Exponent = "AQAB";
    }

    public static class Updater
    {
        public static bool Enabled = true;
        public static string FeedUrl = "https://download.example/miqat/latest.json";

        public static UpdateInfo Available { get; private set; }
        public static DateTime? LastCheck { get; private set; }
        public static string Error { get; private set; }
        public static bool Busy { get; private set; }
        public static bool Checking { get; private set; }
        public static event Action Changed;
        static void Raise() { var h = Changed; if (h != null) h(); }

        /// <summary>-1 when a is older than b, 0 when equal, 1 when it is newer. Dotted numbers.</summary>
        public static int Compare(string a, string b)
        {
            // Missing parts count as zero, so "1.2" equals "1.2.0"; a non-numeric part makes
            // int.Parse throw.
            var x = a.Split('.'); var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int m = i < x.Length ? int.Parse(x[i]) : 0;
                int n = i < y.Length ? int.Parse(y[i]) : 0;
                // Parts compare as numbers: "1.0.16" is newer than "1.0.9", though it sorts lower
                // as text.
                if (m != n) return m.CompareTo(n);
            }
            return 0;
        }

        /// <summary>Reads the signed feed. The signature is checked and only then believed.</summary>
        public static UpdateInfo Read(string feed)
        {
            var js = new JavaScriptSerializer();
            var outer = js.Deserialize<System.Collections.Generic.Dictionary<string, string>>(feed);
            var payload = Convert.FromBase64String(outer["payload"]);
            var signature = Convert.FromBase64String(outer["signature"]);

            // The signature covers the raw payload bytes, and the payload is parsed only after
            // they verify.
            using (var key = new RSACng())
            {
                key.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(UpdateKey.Modulus),
                    Exponent = Convert.FromBase64String(UpdateKey.Exponent)
                });
                if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new Exception("توقيع ملف التحديث غير صحيح");
            }

            // Missing keys or non-string values throw here, which rejects the feed.
            var content = js.Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                Encoding.UTF8.GetString(payload));
            var info = new UpdateInfo
            {
                Version = (string)content["version"],
                File = (string)content["file"],
                Sha256 = (string)content["sha256"],
                Notes = content.ContainsKey("notes") ? (string)content["notes"] : "",
                Size = Convert.ToInt64(content["size"])
            };

            // The file pattern allows no path separators, so the name stays inside the temp folder
            // in Download. Size must be 100000 to 100000000 bytes.
            if ((string)content["app"] != "miqat"
                || !Regex.IsMatch(info.Version, @"^\d+\.\d+\.\d+$")
                || !Regex.IsMatch(info.File, @"^Miqat-Setup-[\d.]+\.exe$")
                || !Regex.IsMatch(info.Sha256, @"^[0-9a-f]{64}$")
                || info.Size < 100000 || info.Size > 100000000)
                throw new Exception("محتوى ملف التحديث غير صالح");
            return info;
        }

        /// <summary>Finds out whether a newer version exists. Runs in the background.</summary>
        public static void Check()
        {
            try
            {
                // The tick count makes every request address distinct, so a cache cannot return an
                // older feed.
                var info = Read(Encoding.UTF8.GetString(MapView.Download(FeedUrl + "?t=" + DateTime.UtcNow.Ticks)));
                // Only a version above 1.0.16 is offered; an equal or older one clears Available.
                Available = Compare(info.Version, "1.0.16") > 0 ? info : null;
                Error = null;
            }
            catch (Exception ex) { Error = ex.Message; Store.Log("update check: " + ex.Message); }
            // Runs on both paths, so Checking is always cleared.
            LastCheck = DateTime.Now;
            Checking = false;
            Raise();
        }

        public static string Download(UpdateInfo info)
        {
            // The name resolves against the feed address, so the installer comes from the feed's
            // folder.
            var data = MapView.Download(new Uri(new Uri(FeedUrl), info.File).AbsoluteUri);
            // The size is compared first, so a wrong-length download is never hashed.
            if (data.Length != info.Size) throw new Exception("حجم الملف المنزّل غير مطابق");
            using (var sha = SHA256.Create())
            {
                // Lowercase hex without dashes, matching the form the feed must use.
                var hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (hash != info.Sha256) throw new Exception("بصمة الملف المنزّل غير مطابقة");
            }
            var dir = Path.Combine(Path.GetTempPath(), "Miqat-update");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, info.File);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>Starts a quiet check in the background.</summary>
        public static void CheckInBackground()
        {
            if (!Enabled || Busy || Checking) return;
            Checking = true; Raise();
            ThreadPool.QueueUserWorkItem(delegate { Check(); });
        }

        /// <summary>Downloads the update and hands it to the installer. Returns before the installer is done.</summary>
        public static void InstallInBackground(Action<string> launch)
        {
            // Taken once, so a check finishing mid-download cannot change what gets installed.
            var info = Available;
            if (info == null || Busy) return;
            Busy = true; Error = null; Raise();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string path = null;
                try { path = Download(info); }
                catch (Exception ex) { Error = ex.Message; Store.Log("update download: " + ex.Message); }
                Busy = false;
                // Runs on the pool thread, after Busy is cleared.
                if (path != null) launch(path);
                Raise();
            });
        }
    }
}
