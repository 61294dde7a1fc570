/*
 * Selects the FTP or SFTP transport and the SFTP login method.
 */
namespace Norrelio.Plugin.FtpClient
{
    public enum FtpProtocol
    {
        FTP,
        SFTP
    }

    /// <summary>
    /// SftpTransport uses PrivateKey only when a key path is also set, and otherwise falls back to
    /// Password.
    /// </summary>
    public enum SftpAuthMode
    {
        Password,
        PrivateKey
    }
}
