/*
 * Runs the kep-signer executable under mono against a stub signing library and checks its output
 * files and exit codes. Each test instance gets its own temporary folder holding a two-line key
 * file (password, then tax id), a small data file and a copy of the stub library. The signer runs
 * with that folder as its working directory, with LD_LIBRARY_PATH pointing at the stub build
 * folder. The password is passed in the MILENEX_KEP_PASSWORD environment variable, not as an
 * argument.
 */
using System.Diagnostics;
using Xunit;

namespace MileNex.Tests;

public sealed class KepSignerTests
{
    private const string EuSignDllName = @"C:\MasterD\MD-Declaration\EC_EXCHANGE\ED_DLL\ED_DLL_2019\EUSignCP.dll";
    private readonly string _folder = TestSupport.NewFolder();

    public KepSignerTests()
    {
        File.WriteAllText(Path.Combine(_folder, "key.txt"), "pass-1\n3012345678\n");
        File.WriteAllText(Path.Combine(_folder, "data.xml"), "<declaration/>");
        // Where the Windows-style name is not rooted, Path.Combine keeps it as a single file name
        // inside the test folder.
        File.Copy(Path.Combine(TestSupport.RepoRoot, "stubs", "build", "EUSignCP.so"), Path.Combine(_folder, EuSignDllName));
    }

    private (int exitCode, string stderr) Run(string password, params string[] args)
    {
        // The build configuration is taken from the test output folder. For BaseDirectory
        // ".../bin/Debug/net8.0/", the first GetDirectoryName strips the trailing separator, the
        // second gives ".../bin/Debug", and GetFileName yields "Debug".
        var exe = Path.Combine(TestSupport.RepoRoot, "kepsigner", "src", "kep-signer", "bin",
            Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(AppContext.BaseDirectory))!), "net48", "kep-signer.exe");
        var psi = new ProcessStartInfo("mono", new[] { exe }.Concat(args))
        {
            WorkingDirectory = _folder,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            Environment =
            {
                ["LD_LIBRARY_PATH"] = Path.Combine(TestSupport.RepoRoot, "stubs", "build"),
                ["MILENEX_KEP_PASSWORD"] = password
            }
        };
        using var process = Process.Start(psi)!;
        // Standard error is read to the end before waiting, and returned so failed assertions can
        // show it.
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stderr);
    }

    [Fact]
    public void SignsTheDataAndWritesTheOwnersTaxId()
    {
        // The signature goes into an "out" subfolder. Next to it, a ".owner" file must hold the
        // tax id from the key file's second line.
        var (exitCode, stderr) = Run("pass-1", "--key", "key.txt", "--data", "data.xml", "--out", "out/data.p7s");

        Assert.True(exitCode == 0, stderr);
        Assert.NotEmpty(File.ReadAllBytes(Path.Combine(_folder, "out", "data.p7s")));
        Assert.Equal("3012345678", File.ReadAllText(Path.Combine(_folder, "out", "data.p7s.owner")));
    }

    [Fact]
    public void ExitCodesTellWhatIsMissingOrRefused()
    {
        // Exit code 2 is expected when --data and --out are absent, and 3 when the key file does
        // not exist.
        Assert.Equal(2, Run("pass-1", "--key", "key.txt").exitCode);
        Assert.Equal(3, Run("pass-1", "--key", "nokey.txt", "--data", "data.xml", "--out", "o.p7s").exitCode);

        // A wrong password must give exit code 5, a message on stderr and no output file.
        var (exitCode, stderr) = Run("wrong", "--key", "key.txt", "--data", "data.xml", "--out", "o.p7s");
        Assert.Equal(5, exitCode);
        Assert.Contains("Невірний пароль", stderr);
        Assert.False(File.Exists(Path.Combine(_folder, "o.p7s")));

        // Once the stub library is removed, the same valid call must give exit code 4.
        File.Delete(Path.Combine(_folder, EuSignDllName));
        Assert.Equal(4, Run("pass-1", "--key", "key.txt", "--data", "data.xml", "--out", "o.p7s").exitCode);
    }
}
