using System;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes the jobs of the tenants ([Job]).</summary>
    public class InterfaceJob : InterfaceBase
    {
        /// <summary>The [Job].[Type] of a matrix-card print job.</summary>
        public const int JobTypePrintMatrixCards = 0;

        /// <summary>The job with this id, or null (GetLastError tells why).</summary>
        public TableJob FindJobById(Connection conn, int id)
        {
            // read the row
            TableJob job = Try(() => RowMapper.First<TableJob>(conn.Select("SELECT * FROM [Job] WHERE [Id]=@p0", id)));
            // no row and no error: say so
            if (job == null && LastError.Length == 0)
            {
                LastError = "Job " + id + " not found";
            }
            return job;
        }

        /// <summary>The matrix-card part of the job with this id, or null when it is no print job.</summary>
        public TableJobPrintMatrixCards FindPrintMatrixCardJobById(Connection conn, int id)
        {
            // the job must exist and be a print job
            TableJob job = FindJobById(conn, id);
            if (job == null)
            {
                return null;
            }
            if (job.Type.GetValueOrDefault() != JobTypePrintMatrixCards)
            {
                LastError = "Job " + id + " is no matrix card print job";
                return null;
            }
            return new TableJobPrintMatrixCards { JobId = job.Id };
        }

        /// <summary>Adds a matrix-card print job; the job's Id (and the cards' JobId) are set to the new row's.</summary>
        public bool InsertPrintMatrixCardJob(Connection conn, TableJob job, TableJobPrintMatrixCards cards)
        {
            return Try(() =>
            {
                // write the job as a print job and keep its identity
                job.Type = JobTypePrintMatrixCards;
                job.Id = conn.Insert("INSERT INTO [Job] ([Partner Id],[Description],[Created On],[Last Updated],[Last Updated By First Name]," +
                                     "[Last Updated By Last Name],[Status],[Type]) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",
                    job.PartnerId, job.Description, job.CreatedOn, job.LastUpdated, job.LastUpdatedByFirstName, job.LastUpdatedByLastName,
                    job.Status, job.Type);
                cards.JobId = job.Id;
                return true;
            });
        }

        /// <summary>Saves the print job's description and who changed it last (now).</summary>
        public bool UpdatePrintMatrixCardJob(Connection conn, TableJob job, TableJobPrintMatrixCards cards)
        {
            return Try(() =>
            {
                // the change is stamped with the current time
                job.LastUpdated = DateTime.Now;
                int changed = conn.Execute("UPDATE [Job] SET [Description]=@p0, [Last Updated]=@p1, [Last Updated By First Name]=@p2, " +
                                           "[Last Updated By Last Name]=@p3 WHERE [Id]=@p4 AND [Type]=@p5",
                    job.Description, job.LastUpdated, job.LastUpdatedByFirstName, job.LastUpdatedByLastName, job.Id, JobTypePrintMatrixCards);
                if (changed == 0)
                {
                    LastError = "Job " + job.Id + " not found";
                }
                return changed > 0;
            });
        }
    }
}
