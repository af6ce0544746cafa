/*
 * Installs a process-wide server certificate callback for ServicePointManager connections, such as
 * WebClient downloads, which accepts a certificate only when validation reported no
 * SslPolicyErrors.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;

public class BypassSecurityCheck
{

    public static bool AcceptAllCertifications(object sender,
        X509Certificate certification, X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    public static void Execute ()
    {
        System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(BypassSecurityCheck.AcceptAllCertifications);
    }

}
