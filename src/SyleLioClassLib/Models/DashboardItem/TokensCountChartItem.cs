/*
 * Reads one summary row into a header and four rows, one for each token kind, each with a single
 * count.
 */
using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Tokens by kind: mobile, hard, desktop, FIDO security keys.</summary>
    public class TokensCountChartItem : DashboardChartItem
    {
        public TokensCountChartItem(DataSet dataSet)
        {
            DataRow row = FirstRow(dataSet);
            AddHeader("Kind", "Tokens");
            // Without a row only the header remains; a DBNull count would become 0.
            if (row == null)
            {
                return;
            }
            AddRow("Mobile", row["MobileTokensCount"]);
            AddRow("Hard", row["HardTokensCount"]);
            AddRow("Desktop", row["DesktopTokensCount"]);
            AddRow("FIDO", row["FidoTokenCount"]);
        }
    }
}
