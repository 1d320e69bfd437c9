namespace OptiOpenXML
{
    /// <summary>
    /// One optimized file as the view shows it: where it was written and its size before and after.
    /// </summary>
    public class OptimizeResult
    {
        public OptimizeResult(string outputFilePath, long sizeBefore, long sizeAfter)
        {
            OutputFilePath = outputFilePath;
            SizeBefore = sizeBefore;
            SizeAfter = sizeAfter;
        }

        public string OutputFilePath { get; private set; }
        public long SizeBefore { get; private set; }
        public long SizeAfter { get; private set; }
    }
}
