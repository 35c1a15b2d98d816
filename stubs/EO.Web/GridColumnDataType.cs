// Stand-in for EO.Web.GridColumnDataType (see Grid.cs): the kind of value a column holds.
namespace EO.Web
{
    public enum GridColumnDataType
    {
        String
    }
}
