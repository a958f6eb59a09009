using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace LanrenorDbSetup;

/// <summary>
/// 인스톨러가 묻는 작은 질문들: 포트가 비어 있는가, 비밀번호 하나.
/// </summary>
internal static class Probe
{
    // 사람이 화면에서 옮겨 적는 일이 있으므로 0/O/o, 1/l/I/i 처럼 헷갈리는 글자는 뺀다.
    private const string passwordAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";

    /// <summary>비어 있으면 0, 누가 쓰고 있으면 1.</summary>
    public static int port(Args args)
    {
        var number = args.getIntOr("port", -1);
        if (number is < 1 or > 65535)
        {
            throw new ArgumentException("--port must be a number between 1 and 65535.");
        }

        // 어느 주소에든 듣고 있는 소켓이 있으면 점유다(127.0.0.1 에만 묶인 것도 포함).
        if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == number))
        {
            return 1;
        }
        try
        {
            var listener = new TcpListener(IPAddress.Any, number);
            listener.Start();
            listener.Stop();
            return 0;
        }
        catch (SocketException)
        {
            return 1;
        }
    }

    public static string generatePassword(int length)
    {
        return new string(RandomNumberGenerator.GetItems<char>(passwordAlphabet, length));
    }
}
