/*
 * Host, port and login for one SFTP connection; the port defaults to 2022.
 */
namespace JalmeRo.Models;

public sealed class SftpCreds
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 2022;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}
