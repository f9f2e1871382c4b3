using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

public sealed class SetupTests : IProgress<SetupStatus>
{
    private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    private static readonly string Package = Path.Combine(Downloads, "微信添加助手-2.1.9.zip");
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "微信添加助手");
    private readonly SetupRun run = new SetupRun();
    private int percent;

    public SetupTests()
    {
        foreach (string folder in new[] { Downloads, Folder }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(Downloads);
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    }

    void IProgress<SetupStatus>.Report(SetupStatus value)
    {
        percent = Math.Max(percent, value.Percent);
    }

    private static byte[] Zip()
    {
        using (MemoryStream memory = new MemoryStream())
        {
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("微信添加助手.exe").Open())) writer.Write("2.1.9");
            return memory.ToArray();
        }
    }

    private static async Task Serve(bool found)
    {
        using (HttpListener server = new HttpListener())
        {
            server.Prefixes.Add(new Uri(ConfigurationManager.AppSettings["PackageUrl"]).GetLeftPart(UriPartial.Authority) + "/");
            server.Start();
            HttpListenerResponse response = (await server.GetContextAsync()).Response;
            byte[] package = Zip();
            if (found) { response.ContentLength64 = package.Length; response.OutputStream.Write(package, 0, package.Length); }
            else response.StatusCode = 404;
            response.Close();
        }
    }

    [Fact]
    public async Task InstallsDownloadedPackageOverOldProgramAndKeepsContacts()
    {
        File.WriteAllBytes(Package, Zip());
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "微信添加助手.exe"), "2.1.8");
        File.WriteAllText(Path.Combine(Folder, "contacts.json"), "张三");
        string exe = await Setup.InstallAsync(this, run);
        Assert.Equal(Path.Combine(Folder, "微信添加助手.exe"), exe);
        Assert.Equal("2.1.9", File.ReadAllText(exe));
        Assert.Equal("张三", File.ReadAllText(Path.Combine(Folder, "contacts.json")));
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "微信添加助手.url")));
    }

    [Fact]
    public async Task DownloadsMissingPackageThenInstalls()
    {
        Task server = Serve(true);
        Assert.Equal("2.1.9", File.ReadAllText(await Setup.InstallAsync(this, run)));
        await server;
        Assert.Equal(100, percent);
        Assert.Equal(new[] { Package }, Directory.GetFiles(Downloads));
    }

    [Fact]
    public async Task CancelStopsDownloadButNotInstall()
    {
        Assert.True(run.TryCancel());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Setup.InstallAsync(this, run));
        Assert.Empty(Directory.GetFiles(Downloads));
        Assert.False(Directory.Exists(Folder));
        SetupRun committed = new SetupRun();
        committed.BeginInstall();
        Assert.False(committed.TryCancel());
    }

    [Fact]
    public async Task ServerErrorLeavesNoPackage()
    {
        Task server = Serve(false);
        await Assert.ThrowsAsync<HttpRequestException>(() => Setup.InstallAsync(this, run));
        await server;
        Assert.Empty(Directory.GetFiles(Downloads));
        Assert.False(Directory.Exists(Folder));
    }
}
