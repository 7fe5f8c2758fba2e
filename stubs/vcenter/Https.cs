// TLS for the stand-ins (the vCenter SOAP server and the CIM-XML server), which the collector
// reaches at https:// URLs as it reaches the real servers. Mono's HttpListener serves a port over
// TLS with the certificate and private key that it finds as <port>.cer and <port>.pvk in
// ~/.config/.mono/httplistener; Install puts the stand-in's self-signed certificate there
// (standin.cer/.pvk in the program's directory, CN=localhost, made with openssl for this stand-in only).
namespace Stubs.VCenter
{
    using System;
    using System.IO;

    public static class Https
    {
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");

        public static string Install(int port)
        {
            Directory.CreateDirectory(Dir);
            var here = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(here, "standin.cer"), Path.Combine(Dir, port + ".cer"), true);
            File.Copy(Path.Combine(here, "standin.pvk"), Path.Combine(Dir, port + ".pvk"), true);
            return "https";
        }

        // Takes the certificate of a stopped https server away again.
        public static void Remove(string url)
        {
            var uri = new Uri(url);
            if (uri.Scheme != "https")
                return;
            File.Delete(Path.Combine(Dir, uri.Port + ".cer"));
            File.Delete(Path.Combine(Dir, uri.Port + ".pvk"));
        }
    }
}
