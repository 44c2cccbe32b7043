/*
 * Checks the bridge's built-in self-test modes by their exit code and the pass line each prints,
 * and checks that malformed arguments end with exit code 2. The self-tests need no input files;
 * the folder variants get an empty temporary folder to work in.
 */
namespace JalbeDex.Tests;

public class SelfTestModes
{
    [Theory]
    [InlineData("--stretch-import-selftest", "PASS STRETCH import")]
    [InlineData("--dimension-import-selftest", "PASS DIM import")]
    [InlineData("--unicode-boundary-selftest", "boundary self-test PASS")]
    [InlineData("--group-block-selftest", "selftest PASS")]
    [InlineData("--staging-record-selftest", "bounded retention PASS")]
    [InlineData("--classifier-selftest", "classifier self-test PASS")]
    [InlineData("--parallel-selftest", "parallel scheduler self-test PASS")]
    [InlineData("--clip-selftest", "Spatial clip original-transform self-test PASS")]
    [InlineData("--coordinate-source-selftest", "required-coordinate self-test PASS")]
    [InlineData("--block-origin-selftest", "BLOCK origin self-test PASS")]
    public void SelfTestPasses(string mode, string pass)
    {
        var (exit, output, error) = Cli.Run(Cli.Bridge, mode);
        Assert.True(exit == 0, error);
        Assert.Contains(pass, output);
    }

    [Theory]
    [InlineData("--shx-transfer-selftest", "SHX transfer PASS")]
    [InlineData("--extended-cad-selftest", "Extended CAD staging PASS")]
    public void SelfTestWithFolderPasses(string mode, string pass)
    {
        // Each run gets its own new empty folder as the mode's only argument.
        var (exit, output, error) = Cli.Run(Cli.Bridge, mode, Cli.TempDir());
        Assert.True(exit == 0, error);
        Assert.Contains(pass, output);
    }

    /// <summary>
    /// The rows cover a non-numeric worker count, an --output with no value, and a missing --input;
    /// each row's values become the whole argument array.
    /// </summary>
    [Theory]
    [InlineData("--input", "a.dwg", "--output", "a.tsdwg", "--workers", "x")]
    [InlineData("--input", "a.dwg", "--output")]
    [InlineData("--output", "a.tsdwg")]
    public void ArgumentsThatDoNotParseExitTwo(params string[] args) =>
        Assert.Equal(2, Cli.Run(Cli.Bridge, args).Exit);
}
