namespace SyleLioClassLib.Database
{
    /// <summary>The matrix-card printing part of a job (a [Job] row of type 0, print matrix cards).</summary>
    public class TableJobPrintMatrixCards
    {
        public int JobId { get; set; }
    }
}
