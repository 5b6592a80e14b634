using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

// Runs the built exes with mono, each test in a new HOME that trusts the video site stand-in.
public class Tests
{
    const string Media = "https://videos.example/media/";
    static readonly string Root = Path.GetFullPath(AppContext.BaseDirectory + "../../../../");
    static readonly string Setup = Root + "Setup/bin/Debug/net48/Setup.exe", Host = Root + "MediaHost/bin/Debug/net48/MediaHost.exe";
    static readonly string Site = Directory.CreateTempSubdirectory().FullName;
    static readonly byte[] Clip = RandomNumberGenerator.GetBytes(1 << 20);
    static readonly string Proxy;

    static Tests()
    {
        File.WriteAllBytes(Path.Combine(Site, "clip.mp4"), Clip);
        using (var big = File.Create(Path.Combine(Site, "big.mp4"))) big.SetLength(26214401);
        Proxy = "http://127.0.0.1:" + VideoSite.Start(Site);
    }

    [Fact]
    public void SetupInstallsAndRegistersTheHost()
    {
        string home = NewHome(), folder = home + "/.local/share/BrinoTix/MediaHost/";
        Run(home, [], "mono", Setup, "--quiet");
        Assert.Equal(File.ReadAllBytes(Host), File.ReadAllBytes(folder + "BrinoTixMediaHost.exe"));
        var manifest = JsonDocument.Parse(File.ReadAllText(folder + "app.brinotix.media.json")).RootElement;
        Assert.Equal("app.brinotix.media", manifest.GetProperty("name").GetString());
        Assert.Equal("stdio", manifest.GetProperty("type").GetString());
        Assert.Equal(folder + "BrinoTixMediaHost.exe", manifest.GetProperty("path").GetString());
        Assert.Equal("chrome-extension://EXTENSION_ID_PLACEHOLDER/", manifest.GetProperty("allowed_origins")[0].GetString());
        string values = File.ReadAllText(home + "/.mono/registry/CurrentUser/software/google/chrome/nativemessaginghosts/app.brinotix.media/values.xml");
        Assert.Contains(">" + folder + "app.brinotix.media.json<", values);
    }

    [Fact]
    public void TheInstalledHostDownloadsWithProgress()
    {
        string home = NewHome();
        Run(home, [], "mono", Setup, "--quiet");
        string manifest = File.ReadAllText(home + "/.local/share/BrinoTix/MediaHost/app.brinotix.media.json");
        var replies = Ask(home, JsonDocument.Parse(manifest).RootElement.GetProperty("path").GetString()!, Request(Media + "clip.mp4", true));
        var progress = replies.SkipLast(1).ToList();
        var received = progress.Select(reply => reply.GetProperty("received").GetInt64()).ToList();
        Assert.All(progress, reply => Assert.Equal(Clip.Length, reply.GetProperty("total").GetInt64()));
        Assert.Equal(0, received[0]);
        Assert.Equal(Clip.Length, received[^1]);
        // At most one report per 131072 bytes, besides the one at the full length.
        Assert.All(received.Zip(received.Skip(1)).SkipLast(1), pair => Assert.True(pair.Second - pair.First >= 131072));
        Assert.Equal("{\"ok\":true,\"path\":\"clip.mp4\"}", replies[^1].GetRawText());
        Assert.Equal(Clip, File.ReadAllBytes(home + "/Downloads/clip.mp4"));
    }

    [Fact]
    public void RequestsOutsideTheRulesAreRefused()
    {
        string home = NewHome();
        foreach (string url in new[] { "http://videos.example/media/clip.mp4", "https://other.example/media/clip.mp4", Media + "clip.x.mp4", Media + "a/clip.mp4" })
        {
            Assert.Equal("InvalidDataException", Error(home, Request(url)));
        }
        Assert.Equal("InvalidDataException", Error(home, BitConverter.GetBytes(0)));
        Assert.Equal("InvalidDataException", Error(home, Request(Media + "clip.mp4", width: 4097)));
        Assert.False(Directory.Exists(home + "/Downloads"));
    }

    [Fact]
    public void AFailedDownloadSavesNothing()
    {
        string home = NewHome();
        Assert.Equal("WebException", Error(home, Request(Media + "missing.mp4")));
        Assert.Equal("InvalidDataException", Error(home, Request(Media + "big.mp4")));
        Assert.Empty(Directory.GetFiles(home + "/Downloads"));
    }

    [Fact]
    public void AnExistingFileIsKeptAndTheNewOneGetsASuffix()
    {
        string home = NewHome(), downloads = home + "/Downloads/";
        Directory.CreateDirectory(downloads);
        File.WriteAllText(downloads + "clip.mp4", "first");
        string path = Ask(home, Host, Request(Media + "clip.mp4")).Single().GetProperty("path").GetString()!;
        Assert.Matches(@"\Aclip-[0-9a-f]{8}\.mp4\z", path);
        Assert.Equal("first", File.ReadAllText(downloads + "clip.mp4"));
        Assert.Equal(Clip, File.ReadAllBytes(downloads + path));
    }

    static string NewHome()
    {
        string home = Directory.CreateTempSubdirectory().FullName;
        Run(home, [], "cert-sync", "--user", Path.Combine(Site, "videos.example.crt"));
        return home;
    }

    // One request framed as the host reads it: a 32-bit length, then the JSON padded to width.
    static byte[] Request(string url, bool progress = false, int width = 0)
    {
        byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { url, progress }).PadRight(width));
        return [.. BitConverter.GetBytes(json.Length), .. json];
    }

    static string Error(string home, byte[] request) => Ask(home, Host, request).Single().GetProperty("error").GetString()!;

    // Starts the host, sends the request and reads back every framed reply.
    static List<JsonElement> Ask(string home, string host, byte[] request)
    {
        var output = new BinaryReader(new MemoryStream(Run(home, request, "mono", host)));
        var replies = new List<JsonElement>();
        while (output.BaseStream.Position < output.BaseStream.Length)
        {
            replies.Add(JsonDocument.Parse(output.ReadBytes(output.ReadInt32())).RootElement);
        }
        return replies;
    }

    static byte[] Run(string home, byte[] input, string program, params string[] args)
    {
        var start = new ProcessStartInfo(program, args) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["HOME"] = home;
        start.Environment["http_proxy"] = Proxy;
        using var process = Process.Start(start)!;
        process.StandardInput.BaseStream.Write(input);
        process.StandardInput.Close();
        var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output.ToArray();
    }
}
