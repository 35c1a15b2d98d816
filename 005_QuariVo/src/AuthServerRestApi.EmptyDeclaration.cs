namespace QuariVo;

public partial class AuthServerRestApi
{
}
