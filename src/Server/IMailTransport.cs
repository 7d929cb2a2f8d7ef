namespace FenroVik.Server
{
    /// <summary>Sends one email to one recipient with the server's mail settings.</summary>
    public interface IMailTransport
    {
        void Send(ServerConfig config, string recipient, string subject, string body);
    }
}
