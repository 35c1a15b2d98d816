/*
 * Holds one UAF extension, its id and data, the Aaid and AppId it applies to, and an optional
 * tenant and manufacturer.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class Fidouafextensions
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public int? ManufacturerId { get; set; }
        public string Aaid { get; set; }
        public string AppId { get; set; }
        public string ExtensionData { get; set; }
        /// <summary>
        /// A short, not a bool; a new object holds 0.
        /// </summary>
        public short FailIfUnknown { get; set; }
        public string ExtensionId { get; set; }
    }
}
