/*
 * Holds server challenge data with an expiry and hands it out at most once, because the lookup
 * deletes the row inside the same transaction that reads it.
 */
using SolvoVex.Context;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoVex.Entity
{
    public class FidouafserverData
    {
        /// <summary>
        /// Compares against local time, so Expiry must be stored in local time too.
        /// </summary>
        public bool IsExpired { get { return DateTime.Now > Expiry; } }

        public static FidouafserverData GetByChallenge(SolvoVexContext db, string serverChallenge)
        {
            using (var transaction = db.Database.BeginTransaction())
            {
                try
                {
                    var serverData = db.FidouafserverData.FirstOrDefault(x => x.ServerChallenge == serverChallenge);
                    if (serverData != null)
                    {
                        // Deleting and saving before the commit means a second lookup with the
                        // same challenge finds nothing. The removed entity is still returned so
                        // the caller can check it, e.g. with IsExpired.
                        db.FidouafserverData.Remove(serverData);

                        db.SaveChanges();
                    }

                    transaction.Commit();

                    return serverData;
                }
                catch (Exception)
                {
                    // Undoes the deletion on any failure and rethrows the exception.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public int Id { get; set; }
        public string ServerData { get; set; }
        public string ServerChallenge { get; set; }
        public string AppId { get; set; }
        public string UserVerification { get; set; }
        public DateTime Expiry { get; set; }
        public DateTime Created { get; set; }
    }
}
