using System;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes the token batches ([Batch]).</summary>
    public class InterfaceBatch : InterfaceBase
    {
        /// <summary>The columns of [Batch] under the names TableBatch takes.</summary>
        private const string BatchColumns = "[Id], [Partner Id], [Start Date], [Finish Date], [Created On], [Last Updated], " +
                                            "[Last Updated By First Name], [Last Updated Last Name] AS [Last Updated By Last Name], [Description], [Comments]";

        /// <summary>The batch with this id, or null (GetLastError tells why).</summary>
        public TableBatch FindBatchById(Connection conn, int id)
        {
            // read the row
            TableBatch batch = Try(() => RowMapper.First<TableBatch>(conn.Select("SELECT " + BatchColumns + " FROM [Batch] WHERE [Id]=@p0", id)));
            // no row and no error: say so
            if (batch == null && LastError.Length == 0)
            {
                LastError = "Batch " + id + " not found";
            }
            return batch;
        }

        /// <summary>The rows a SELECT on [Batch] gives (the drop-downs of batches build it).</summary>
        public DataSet GetBatchList(Connection conn, string sql)
        {
            return Try(() =>
            {
                // run the query into a data set of one table
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(conn.Select(sql));
                return dataSet;
            });
        }

        /// <summary>Adds the batch; its Id is set to the new row's.</summary>
        public bool InsertBatch(Connection conn, TableBatch batch)
        {
            return Try(() =>
            {
                // write the row and keep its identity
                batch.Id = conn.Insert("INSERT INTO [Batch] ([Partner Id],[Start Date],[Finish Date],[Created On],[Last Updated]," +
                                       "[Last Updated By First Name],[Last Updated Last Name],[Description],[Comments]) " +
                                       "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                    batch.PartnerId, batch.StartDate, batch.FinishDate, batch.CreatedOn, batch.LastUpdated,
                    batch.LastUpdatedByFirstName, batch.LastUpdatedByLastName, batch.Description, batch.Comments);
                return true;
            });
        }

        /// <summary>Saves the batch's description, comments and who changed it last (now).</summary>
        public bool UpdateBatch(Connection conn, TableBatch batch)
        {
            return Try(() =>
            {
                // the change is stamped with the current time
                batch.LastUpdated = DateTime.Now;
                int changed = conn.Execute("UPDATE [Batch] SET [Description]=@p0, [Comments]=@p1, [Last Updated]=@p2, " +
                                           "[Last Updated By First Name]=@p3, [Last Updated Last Name]=@p4 WHERE [Id]=@p5",
                    batch.Description, batch.Comments, batch.LastUpdated, batch.LastUpdatedByFirstName, batch.LastUpdatedByLastName, batch.Id);
                if (changed == 0)
                {
                    LastError = "Batch " + batch.Id + " not found";
                }
                return changed > 0;
            });
        }

        /// <summary>
        /// Deletes batches. Their tokens stay and leave the batch; with keepCheckDevices a batch
        /// that still holds tokens is not deleted (and the call fails).
        /// </summary>
        public bool DeleteBatch(Connection conn, bool keepCheckDevices, params int[] ids)
        {
            return Try(() =>
            {
                foreach (int id in ids)
                {
                    // a batch with tokens is kept when asked to check
                    if (keepCheckDevices && Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [Device] WHERE [Batch Id]=@p0", id)) > 0)
                    {
                        LastError = "Batch " + id + " still holds tokens";
                        return false;
                    }
                    // the tokens leave the batch, then the batch goes
                    conn.Execute("UPDATE [Device] SET [Batch Id]=NULL WHERE [Batch Id]=@p0", id);
                    conn.Execute("DELETE FROM [Batch] WHERE [Id]=@p0", id);
                }
                return true;
            });
        }
    }
}
