/*
 * Offline licensing: the machine code is four bytes of a SHA-256 of the upper-cased machine name,
 * and the registration code is an HMAC of that code mapped onto a 32-character alphabet. Save
 * stores a code only after it matches, and Activated re-checks the stored text on every call.
 * LicHost hands the state to the web page and answers its activate requests.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace TiantianMoyu
{
    // 离线授权：注册码绑定本机机器码，写在 exe 旁边的 license.dat。
    static class License
    {
        // 注册码字母表：去掉容易看错的 0/O/1/I，也没有引号和反斜杠
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// HMAC key for GenCode; changing it changes every code, so saved licenses would stop
        /// matching.
        /// </summary>
        static readonly byte[] Salt = Encoding.UTF8.GetBytes("TiantianMoyu/license/v1");

        public static string PathOf(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        public static string LicenseFile { get { return PathOf("license.dat"); } }

        // 机器码：本机名字的哈希，8 位十六进制，每次启动都一样
        public static string MachineCode()
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                // Four bytes give eight upper-case hex digits, e.g. 0A 1B 2C 3D becomes 0A1B2C3D.
                return BitConverter.ToString(h, 0, 4).Replace("-", "");
            }
        }

        // 机器码对应的注册码：带密钥的哈希映射成 12 位字母数字，显示成 XXXX-XXXX-XXXX
        public static string GenCode(string machineCode)
        {
            using (var hmac = new HMACSHA256(Salt))
            {
                // Null hashes as an empty string; upper-casing makes ab12cd34 and AB12CD34 give
                // one code.
                byte[] h = hmac.ComputeHash(Encoding.UTF8.GetBytes((machineCode ?? "").ToUpperInvariant()));
                var sb = new StringBuilder();
                for (int i = 0; i < 12; i++)
                {
                    if (i > 0 && i % 4 == 0) sb.Append('-');
                    // The byte value mod 32 picks the character; 256 is a multiple of 32, so no
                    // character is favoured. For example, byte 200 gives index 8, which is J.
                    sb.Append(Alphabet[h[i] % Alphabet.Length]);
                }
                return sb.ToString();
            }
        }

        // 用户输入可带连字符、空格，大小写随意
        static string Normalize(string code)
        {
            var sb = new StringBuilder();
            foreach (char c in code ?? "")
                if (c != '-' && !char.IsWhiteSpace(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        static bool Valid(string code)
        {
            string n = Normalize(code);
            // The expected code is recomputed from this machine each time, so a license.dat copied
            // to a machine with another name fails.
            return n.Length == 12 && n == Normalize(GenCode(MachineCode()));
        }

        // Only a right code for this machine is written; a wrong one leaves license.dat alone.
        public static bool Save(string code)
        {
            if (!Valid(code)) return false;
            try { File.WriteAllText(LicenseFile, Normalize(code), new UTF8Encoding(false)); return true; }
            catch (Exception ex) { Program.Log("license save FAILED: " + ex.Message); return false; }
        }

        public static bool Activated()
        {
            try { return File.Exists(LicenseFile) && Valid(File.ReadAllText(LicenseFile)); }
            catch { return false; }
        }
    }

    // 把授权状态注入网页，处理网页发来的激活请求
    static class LicHost
    {
        static string _scriptId;

        // The script runs before the page's own on every navigation; a new call replaces the old one.
        public static async Task Inject(CoreWebView2 web, bool activated)
        {
            if (_scriptId != null) web.RemoveScriptToExecuteOnDocumentCreated(_scriptId);
            // The machine code is hex digits only, so it needs no escaping inside the script's
            // string literal.
            string js = "window.__TTMY_LICENSE={activated:" + (activated ? "true" : "false")
                + ",shell:true,machine:\"" + License.MachineCode() + "\"};";
            _scriptId = await web.AddScriptToExecuteOnDocumentCreatedAsync(js);
        }

        /// <summary>
        /// async void: nothing awaits it, so every failure has to be caught and logged here.
        /// </summary>
        public static async void HandleMessage(CoreWebView2 web, string json)
        {
            try
            {
                var msg = new JavaScriptSerializer().DeserializeObject(json ?? "") as System.Collections.Generic.Dictionary<string, object>;
                object type, code;
                if (msg == null || !msg.TryGetValue("type", out type) || (type as string) != "ttmy.activate") return;
                msg.TryGetValue("code", out code);
                string c = ((code as string) ?? "").Trim();
                bool ok = c.Length > 0 && License.Save(c);
                Program.Log("page activate ok=" + ok);
                // Injected before the reply, so a reload after ok=true already sees
                // activated:true.
                if (ok) await Inject(web, true);
                web.PostWebMessageAsJson("{\"type\":\"ttmy.license\",\"ok\":" + (ok ? "true" : "false") + "}");
            }
            catch (Exception ex) { Program.Log("page activate FAILED: " + ex.Message); }
        }
    }
}
