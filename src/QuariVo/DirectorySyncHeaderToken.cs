/*
 * Token settings for a directory sync, serialized under their own property names.
 */
namespace QuariVo;

public class DirectorySyncHeaderToken
{
    public int TokenType { get; set; }
    public int TokenAuthType { get; set; }
    public int TokenOtpWindow { get; set; }
    public int TokenOtpDrift { get; set; }
}
