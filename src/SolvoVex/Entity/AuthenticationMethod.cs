/*
 * Names an authentication method by id; PartnerUserAudit carries one, unstored.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class AuthenticationMethod
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
