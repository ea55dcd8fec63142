/*
 * Exercises ApiClient against the shared CloudStub server: sign-in data, a rejected password, a
 * reply that is not JSON, listing spaces with and without a valid token, and a quota that follows
 * the files written into a space's data folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalmeRo.Services;
using Xunit;

namespace JalmeRo.Tests;

/// <summary>
/// One CloudStub serves the whole collection, so the server starts once and files written by one
/// test stay visible to the others.
/// </summary>
[Collection("stub")]
public class ApiClientTests(CloudStub stub)
{
    [Fact]
    public async Task SignInGivesTokenSftpAndSpaces()
    {
        var auth = await stub.LoginAsync();
        Assert.False(string.IsNullOrEmpty(auth.Token));
        Assert.Equal("s1", auth.AccountId);
        Assert.Equal(10, auth.DiskGb);
        Assert.Equal("cloud-test-1", auth.Sftp!.Username);
        Assert.Equal("127.0.0.1", auth.Sftp.Host);
        Assert.Equal(["Privat", "Arbeit"], auth.Spaces.Select(s => s.Name));
        Assert.Equal("pw2", auth.Spaces[1].Sftp.Password);
    }

    [Fact]
    public async Task WrongPasswordGivesServerMessage()
    {
        var auth = await new ApiClient(stub.BaseUrl).LoginAsync(CloudStub.Email, "falsch");
        Assert.False(auth.Success);
        Assert.Equal("E-Mail oder Passwort falsch.", auth.Message);
        Assert.Null(auth.Token);
    }

    [Fact]
    public async Task ReplyThatIsNotJsonIsQuoted()
    {
        // Binding to port 0 picks a free port, which is released again so HttpListener can take
        // it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var proxy = new HttpListener();
        proxy.Prefixes.Add($"http://127.0.0.1:{port}/");
        proxy.Start();
        // Answers exactly one request with status 502 and an HTML body, then closes the response.
        var serve = Task.Run(async () =>
        {
            var ctx = await proxy.GetContextAsync();
            ctx.Response.StatusCode = 502;
            var page = Encoding.UTF8.GetBytes("<html><body>502 Bad Gateway</body></html>");
            await ctx.Response.OutputStream.WriteAsync(page);
            ctx.Response.Close();
        });

        // ApiClient must return a failed response here rather than throw, even though the body is
        // not JSON.
        var auth = await new ApiClient($"http://127.0.0.1:{port}").LoginAsync(CloudStub.Email, CloudStub.Password);
        await serve;
        Assert.False(auth.Success);
        Assert.Contains("HTTP 502", auth.Message);
        Assert.EndsWith("<html><body>502 Bad Gateway</body></html>", auth.Message);
    }

    [Fact]
    public async Task SpacesNeedAValidToken()
    {
        var api = new ApiClient(stub.BaseUrl);
        var auth = await stub.LoginAsync();
        var spaces = await api.GetSpacesAsync(auth.Token!);
        Assert.Equal(["s1", "s2"], spaces.Select(s => s.Id));
        Assert.Equal(auth.Sftp!.Port, spaces[0].Sftp.Port);
        // An unknown token yields an empty list, not an exception.
        Assert.Empty(await api.GetSpacesAsync("kein-token"));
    }

    [Fact]
    public async Task QuotaFollowsTheFilesOfTheSpace()
    {
        var api = new ApiClient(stub.BaseUrl);
        var auth = await stub.LoginAsync();
        var folder = Directory.CreateDirectory(Path.Combine(stub.DataDir, "spaces", "s2", "quota")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[3 * 1024 * 1024]);
        // Writing 3 MiB gives 3 used MB and deleting it gives 0, so the quota is measured from the
        // folder on each call; 20 is the disk size set for s2 in the accounts file.
        Assert.Equal((20, 3), await api.GetQuotaAsync(auth.Token!, "s2"));
        File.Delete(Path.Combine(folder, "big.bin"));
        Assert.Equal((20, 0), await api.GetQuotaAsync(auth.Token!, "s2"));
    }
}
