using System;
using System.IO;
using Microsoft.Win32;

internal static class Setup {
  const string HostName = "app.brinotix.media";
  const string ExtensionId = "EXTENSION_ID_PLACEHOLDER";

  [STAThread]
  static void Main(string[] args) {
    try {
      string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoTix", "MediaHost");
      Directory.CreateDirectory(root);
      string executable = Path.Combine(root, "BrinoTixMediaHost.exe");
      using (var input = typeof(Setup).Assembly.GetManifestResourceStream("MediaHost"))
      using (var output = File.Create(executable)) input.CopyTo(output);
      string manifest = Path.Combine(root, HostName + ".json");
      var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
      File.WriteAllText(manifest, serializer.Serialize(new {
        name = HostName,
        description = "BrinoTix Media",
        path = executable,
        type = "stdio",
        allowed_origins = new[] { "chrome-extension://" + ExtensionId + "/" }
      }));
      using (var key = Registry.CurrentUser.CreateSubKey("Software\\Google\\Chrome\\NativeMessagingHosts\\" + HostName)) key.SetValue("", manifest);
      if (Array.IndexOf(args, "--quiet") < 0) System.Windows.Forms.MessageBox.Show("BrinoTix for Windows is installed.", "BrinoTix");
    } catch (Exception ex) {
      System.Windows.Forms.MessageBox.Show(ex.Message, "BrinoTix installation failed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      Environment.ExitCode = 1;
    }
  }
}
