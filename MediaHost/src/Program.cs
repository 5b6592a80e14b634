/*
 * Reads one length-prefixed UTF-8 JSON request from standard input, downloads the requested MP4
 * into the user's Downloads folder, and replies on standard output in the same framing. Run parses
 * and checks the request, then Save streams the body to a temporary file and renames it. If
 * progress is requested, Save calls back into Write while downloading, so the reader sees zero or
 * more progress frames before exactly one final result frame. Every failure is turned into a
 * result holding only the exception type name.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class MediaHost
{
    /// <summary>
    /// 26214400 bytes is 25 MiB, the cap on both the declared and the actually received body size.
    /// </summary>
    private const int Limit = 26214400;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    [STAThread]
    private static void Main()
    {
        using (BinaryWriter output = new BinaryWriter(Console.OpenStandardOutput()))
        {
            Run(output);
        }
    }

    private static void Run(BinaryWriter output)
    {
        object result;
        try
        {
            using (BinaryReader input = new BinaryReader(Console.OpenStandardInput()))
            {
                // BinaryReader reads the 4-byte length little-endian, matching how Write emits
                // lengths, and the JSON body may be at most 4096 bytes.
                int length = input.ReadInt32();
                if (length <= 0 || length > 4096)
                {
                    throw new InvalidDataException();
                }
                Request request = Json.Deserialize<Request>(Encoding.UTF8.GetString(input.ReadBytes(length)));
                // The anchored pattern allows only https URLs on that host under /media/ with one
                // file segment of letters, digits, underscore or hyphen ending in .mp4. That
                // segment is what Save later uses as the file name.
                if (request == null || !System.Text.RegularExpressions.Regex.IsMatch(request.url ?? "", @"\Ahttps://videos\.example/media/[a-zA-Z0-9_-]+\.mp4\z"))
                {
                    throw new InvalidDataException();
                }
                Action<long, long> progress = null;
                if (request.progress)
                {
                    progress = delegate(long received, long total)
                    {
                        // Progress frames share the output writer with the final result, so they
                        // always come before it.
                        Write(output, new { type = "progress", received = received, total = total });
                    };
                }
                result = Save(new Uri(request.url), progress);
            }
        }
        catch (Exception error)
        {
            // Only the type name is reported, for example InvalidDataException for any rejected
            // input or response.
            result = new { ok = false, error = error.GetType().Name };
        }
        Write(output, result);
    }

    private static void Write(BinaryWriter output, object message)
    {
        byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(message));
        output.Write(payload.Length);
        output.Write(payload);
        output.Flush();
    }

    private static object Save(Uri url, Action<long, long> progress)
    {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(directory);
        string destination = Path.Combine(directory, Path.GetFileName(url.AbsolutePath));
        // The random .part name keeps partial data apart from finished files, and the finally
        // block removes it whenever the move did not happen.
        string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // A redirect is not followed, and its non-200 status fails the check below.
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when the header is absent, which passes here, so the loop's
                // own size check must still bound the body.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength == 0 || response.ContentLength > Limit || !string.Equals(response.ContentType, "video/mp4", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException();
                }
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(temporary))
                {
                    byte[] buffer = new byte[65536];
                    long lastReport = 0;
                    if (progress != null)
                    {
                        progress(0, response.ContentLength);
                    }
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The check runs before writing, so the file never grows beyond Limit.
                        if (output.Length + read > Limit)
                        {
                            throw new InvalidDataException();
                        }
                        output.Write(buffer, 0, read);
                        // Progress is sent every 131072 bytes (128 KiB) and once at the exact
                        // declared length. With 64 KiB reads, that is every second chunk.
                        if (output.Length - lastReport >= 131072 || output.Length == response.ContentLength)
                        {
                            lastReport = output.Length;
                            if (progress != null)
                            {
                                progress(lastReport, response.ContentLength);
                            }
                        }
                    }
                    // An empty body always fails, and a known length must match exactly.
                    if (output.Length == 0 || (response.ContentLength >= 0 && output.Length != response.ContentLength))
                    {
                        throw new InvalidDataException();
                    }
                }
            }
            if (File.Exists(destination))
            {
                // On a name clash, a hyphen and eight hex digits from a new GUID are added, so
                // clip.mp4 becomes clip-xxxxxxxx.mp4.
                destination = Path.Combine(directory, Path.GetFileNameWithoutExtension(destination) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".mp4");
            }
            File.Move(temporary, destination);
            // Only the bare file name is returned, never the full path.
            return new { ok = true, path = Path.GetFileName(destination) };
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Property names are lowercase to match the JSON keys the serializer maps by name.
    /// </summary>
    public sealed class Request
    {
        public string url { get; set; }
        public bool progress { get; set; }
    }
}
