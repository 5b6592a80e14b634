// Stand-in for Chrome's side of native messaging: finds the host that Setup registered, starts it with the
// extension's origin, sends it one framed request {url, progress} and prints each framed reply as a line.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class Chrome
{
    private static void Main(string[] args)
    {
        var json = new JavaScriptSerializer();
        string path;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Google\\Chrome\\NativeMessagingHosts\\app.brinotix.media"))
        {
            path = (string)key.GetValue("");
        }
        Manifest manifest = json.Deserialize<Manifest>(File.ReadAllText(path));
        var start = new ProcessStartInfo(manifest.path, manifest.allowed_origins[0]) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process host = Process.Start(start))
        {
            byte[] request = Encoding.UTF8.GetBytes(json.Serialize(new { url = args[0], progress = Array.IndexOf(args, "--progress") > 0 }));
            var input = new BinaryWriter(host.StandardInput.BaseStream);
            input.Write(request.Length);
            input.Write(request);
            input.Flush();
            var output = new BinaryReader(host.StandardOutput.BaseStream);
            byte[] length;
            while ((length = output.ReadBytes(4)).Length == 4)
            {
                Console.WriteLine(Encoding.UTF8.GetString(output.ReadBytes(BitConverter.ToInt32(length, 0))));
            }
            host.WaitForExit();
        }
    }

    public sealed class Manifest
    {
        public string path { get; set; }
        public string[] allowed_origins { get; set; }
    }
}
