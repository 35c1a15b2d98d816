namespace SyleLioClassLib.Services.TrueUpReport
{
    /// <summary>A true-up report: the CSV text and the file name it downloads as.</summary>
    public class TrueUpReportData
    {
        public TrueUpReportData(string fileName, string content)
        {
            FileName = fileName;
            Content = content;
        }

        public string FileName { get; }

        public string Content { get; }
    }
}
