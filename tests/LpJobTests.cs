using DeviceProgrammerHost;

public class LpJobTests
{
    internal static byte[] Image(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * seed + i / 7)).ToArray();

    [Fact]
    public void ProgramJobWritesFlashAndInformationRowAndReports()
    {
        var runner = new JobRunner("AlgoIs25LPxxx");
        byte[] flash = Image(0x1200, 13), row = Image(256, 29);

        var result = runner.Program(new Dictionary<int, byte[]> { [0] = flash, [1] = row }, 4);

        Assert.True(result.Succeeded, result.Failure);
        var chipFlash = new byte[flash.Length];
        runner.Part["Flash"].Read(0, chipFlash, flash.Length);
        Assert.Equal(flash, chipFlash);
        Assert.Equal(-1, runner.Part["InformationRows"].Compare(0, row));
        Assert.Contains("\"Manf\":\"9D\",\"DevID\":\"60 18\"", result.Report);
        Assert.Matches("\"UniqueID\":\"([0-9A-F]{2} ){15}[0-9A-F]{2}\"", result.Report);
        Assert.DoesNotContain("\"UniqueID\":\"00 00", result.Report);
        Assert.Contains("\"bytesPrg\":\"00001200\"", result.Report);
    }
}
