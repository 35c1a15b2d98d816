/*
 * Maps a partner's user group row, with its optional parent group, directory group name and
 * filter, and privileges text. It finds a group by exact name within one partner and returns null
 * when none matches.
 */
using Newtonsoft.Json;
using SolvoVex.Context;
using System.Linq;

namespace SolvoVex.Entity;

public class PartnerGroups
{
    public int Id { get; set; }

    public int PartnerId { get; set; }

    public string GroupName { get; set; }

    public int? GroupParentId { get; set; }

    public string Description { get; set; }

    public string AdGroupName { get; set; }

    public string AdGroupFilter { get; set; }

    public string Privileges { get; set; }

    public static PartnerGroups FindGroupByGroupName(SolvoVexContext db, int partnerId, string groupName)
    {
        return db.PartnerGroups.FirstOrDefault(PartnerGroups => PartnerGroups.GroupName == groupName && PartnerGroups.PartnerId == partnerId);
    }
}
