namespace FidoMdsDb.Entity;

/// <summary>
/// One entry of the metadata statement's "authenticationAlgorithms".
/// </summary>
public class AuthenticationAlgorithm
{
    public int Id { get; set; }

    public string Algorithm { get; set; }
}
