using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Auth;

/// <summary>Where the signed-in session is kept between runs.</summary>
public interface ICredentialStore
{
    AuthSession? Load();
    void Save(AuthSession session);
    void Delete();
}
