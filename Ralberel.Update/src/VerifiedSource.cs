/*
 * Fetches a JSON manifest that maps file names to SHA-256 hex digests and, unless the settings
 * request a local unsigned test, verifies an RSA-PSS signature over its raw bytes. It then loads
 * the Velopack release feed and accepts it only if the feed's own hash matches the manifest and
 * every asset it lists has a safe name and a manifest entry. An instance can only be built through
 * CreateAsync, and GetReleaseFeed then returns that verified feed unchanged. Downloads are hashed
 * while they stream and are checked against the same manifest. The instance owns its HttpClient
 * until Dispose, and metadata is capped at 4 MiB and packages at 1 GiB.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Ralberel.Update;

/// <summary>Velopack source bound to ralberel-manifest.sig and ralberel-manifest.json.</summary>
internal sealed class VerifiedSource : IUpdateSource, IDisposable
{
    private readonly Uri baseUri;
    private readonly HttpClient client;
    /// <summary>
    /// Maps a file name to its expected SHA-256 hex digest from the manifest, shared by feed,
    /// download and file checks.
    /// </summary>
    private readonly Dictionary<string, string> hashes;
    private readonly VelopackAssetFeed feed;
    /// <summary>
    /// Snapshot of the feed's assets that DownloadReleaseEntry matches requests against.
    /// </summary>
    private readonly VelopackAsset[] assets;

    private VerifiedSource(Uri baseUri, HttpClient client,
        Dictionary<string, string> hashes, VelopackAssetFeed feed)
    {
        this.baseUri=baseUri; this.client=client; this.hashes=hashes; this.feed=feed;
        assets=feed.Assets;
    }

    public static async Task<VerifiedSource> CreateAsync(UpdateSettings settings, CancellationToken token)
    {
        Uri root=new(settings.SourceUrl.TrimEnd('/')+"/");
        HttpClient? client=null;
        try
        {
            // With redirects off, a 3xx reply fails EnsureSuccessStatusCode instead of being
            // followed, and the timeout falls back to 30 seconds.
            client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}) {Timeout=settings.Timeout ?? TimeSpan.FromSeconds(30)};
            byte[] manifest=await GetBytes(client,new Uri(root,"ralberel-manifest.json"),token);
            if(!settings.LocalUnsignedTest)
            {
                byte[] signature=await GetBytes(client,new Uri(root,"ralberel-manifest.sig"),token);
                using RSA rsa=RSA.Create(); rsa.ImportFromPem(settings.PublicKeyPem);
                // The signature is checked over the unparsed manifest bytes, so nothing is
                // deserialized before it passes.
                if(!rsa.VerifyData(manifest,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))
                    throw new CryptographicException("Release manifest signature is invalid.");
            }
            Dictionary<string,string> hashes=JsonSerializer.Deserialize<Dictionary<string,string>>(manifest)
                ?? throw new InvalidDataException("Empty manifest.");
            byte[] feedBytes=await GetBytes(client,new Uri(root,"releases.win.json"),token);
            // Binds the feed to the manifest, because its bytes must hash to a 64-character digest
            // listed there.
            Verify("releases.win.json",feedBytes,hashes);
            VelopackAssetFeed feed=VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(feedBytes));
            // Rejecting any unlisted or unsafe asset here means every download later has an
            // expected hash.
            foreach(VelopackAsset asset in feed.Assets)
                if(!SafeName(asset.FileName)||!hashes.ContainsKey(asset.FileName)) throw new InvalidDataException("Feed references an unsigned or unsafe asset.");
            return new VerifiedSource(root,client,hashes,feed);
        }
        catch { client?.Dispose(); throw; }
    }

    /// <summary>
    /// All arguments are ignored, and no network request is made after creation.
    /// </summary>
    public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger,string appId,string channel,Guid? stagingId,VelopackAsset latestLocalRelease)
      => Task.FromResult(feed);

    public async Task DownloadReleaseEntry(IVelopackLogger logger,VelopackAsset releaseEntry,string localFile,
        Action<int>? progress,CancellationToken cancelToken)
    {
        // A request must match a feed asset by both file name and version.
        if(!assets.Any(a=>a.FileName==releaseEntry.FileName&&a.Version==releaseEntry.Version)) throw new InvalidDataException("Release is absent from the signed feed.");
        if(!SafeName(releaseEntry.FileName)||!hashes.TryGetValue(releaseEntry.FileName,out string? expected)) throw new InvalidDataException("Release is absent from signed manifest.");
        // Bytes go to a temporary sibling file, and localFile is only written by the move after
        // the hash matches; the finally block removes the leftover temp file on failure.
        string temp=localFile+".verified-temp";
        try
        {
            using HttpResponseMessage response=await client.GetAsync(new Uri(baseUri,releaseEntry.FileName),HttpCompletionOption.ResponseHeadersRead,cancelToken);
            response.EnsureSuccessStatusCode();
            long? length=response.Content.Headers.ContentLength;
            // Rejects early on the declared length, while the loop below counts the real bytes in
            // case the header is absent or wrong.
            if(length>1024L*1024*1024) throw new InvalidDataException("Package exceeds 1 GiB.");
            await using Stream input=await response.Content.ReadAsStreamAsync(cancelToken);
            await using(FileStream output=File.Create(temp))
            {
                using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer=new byte[128*1024]; long received=0;
                while(true)
                {
                    int read=await input.ReadAsync(buffer,cancelToken);
                    if(read==0) break;
                    received+=read;
                    if(received>1024L*1024*1024) throw new InvalidDataException("Package exceeds 1 GiB.");
                    hash.AppendData(buffer,0,read);
                    await output.WriteAsync(buffer.AsMemory(0,read),cancelToken);
                    // Progress stays at or below 99 while streaming, so 50 MiB of 200 MiB reports
                    // 25, and 100 comes only after the move; with no known length none is
                    // reported.
                    if(length>0) progress?.Invoke((int)Math.Min(99,received*100/length.Value));
                }
                if(!Convert.ToHexString(hash.GetHashAndReset()).Equals(expected,StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("Package signature manifest hash mismatch.");
                await output.FlushAsync(cancelToken);
            }
            File.Move(temp,localFile,true); progress?.Invoke(100);
        }
        finally { if(File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Checks an already downloaded file against the manifest only, without the feed's
    /// name-and-version match.
    /// </summary>
    public async Task VerifyFileAsync(string name,string path,CancellationToken token)
    {
        if(!SafeName(name)||!hashes.TryGetValue(name,out string? expected)) throw new InvalidDataException("Package is absent from signed manifest.");
        await using FileStream stream=File.OpenRead(path);
        byte[] actual=await SHA256.HashDataAsync(stream,token);
        if(!Convert.ToHexString(actual).Equals(expected,StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Downloaded package hash mismatch.");
    }

    private static void Verify(string name,byte[] bytes,Dictionary<string,string> hashes)
    {
        // Requires the full 64 hex characters of a SHA-256 digest before comparing, ignoring case.
        if(!SafeName(name)||!hashes.TryGetValue(name,out string? expected)||expected.Length!=64
            || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(expected,StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Release file verification failed: "+name);
    }

    /// <summary>
    /// Allows 1 to 199 ASCII letters, digits, '-', '.' or '_' and no '..' anywhere, so
    /// 'app-1.0-full.nupkg' passes while 'a/b', 'a..b' and '' fail.
    /// </summary>
    private static bool SafeName(string name)
      => name.Length is>0 and<200 && name==Path.GetFileName(name) && name is not (".."or".")
      && !name.Contains("..") && name.All(c=>char.IsAsciiLetterOrDigit(c)||c is'-'or'.'or'_');

    private static async Task<byte[]> GetBytes(HttpClient client,Uri url,CancellationToken token)
    {
        using HttpResponseMessage response=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token);
        response.EnsureSuccessStatusCode();
        // The declared length is rejected early, and the check inside the loop enforces the same
        // cap when the header is missing.
        if(response.Content.Headers.ContentLength>4*1024*1024) throw new InvalidDataException("Metadata exceeds 4 MiB.");
        await using Stream stream=await response.Content.ReadAsStreamAsync(token);
        using MemoryStream output=new();
        byte[] buffer=new byte[8192];
        while(true)
        {
            int read=await stream.ReadAsync(buffer,token);
            if(read==0) break;
            if(output.Length+read>4*1024*1024) throw new InvalidDataException("Metadata exceeds 4 MiB.");
            output.Write(buffer,0,read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Releases the client that the instance took ownership of from CreateAsync.
    /// </summary>
    public void Dispose() => client.Dispose();
}
