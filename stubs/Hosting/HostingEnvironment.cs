// Stand-in for ASP.NET's HostingEnvironment, with Impersonate() alone: Mono's throws NotImplementedException.
// The site runs as one process identity here, so impersonating the application's identity changes nothing,
// and the context that Impersonate() returns has nothing to undo.
namespace System.Web.Hosting
{
    public static class HostingEnvironment
    {
        public static IDisposable Impersonate()
        {
            return new ImpersonationContext();
        }

        private class ImpersonationContext : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
