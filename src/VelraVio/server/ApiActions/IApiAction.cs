/*
 * Lets a caller pick an action whose Applies matches a type string, then run its Execute on the
 * request.
 */
using SyleLioClassLib.Database;

namespace VelraVio.server.ApiActions
{
    public interface IApiAction
    {
        bool Applies(string type);

        object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId);
    }
}
