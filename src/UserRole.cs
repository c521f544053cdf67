/// <summary>
/// A user's role as the server sends it, a bare integer.
/// </summary>
public enum UserRole
{
    administrador = 1,
    profissional = 2,
    representanteComercial = 3
}
