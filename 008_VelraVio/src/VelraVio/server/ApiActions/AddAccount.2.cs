namespace VelraVio.server.ApiActions
{
    public partial class AddAccount : ApiAction, IApiAction
    {
    }
}
