// STAND-IN for the SDB editor's sign-in service, which is not rebuilt: nobody is ever signed in, so
// sharelist uploads always go the anonymous way, with a secret key.
namespace SDBEditor.Services
{
    public class UserAuthenticationService
    {
        public bool IsAuthenticated => false;
        public string? CurrentUserId => null;
        public string? CurrentUsername => null;
    }
}
