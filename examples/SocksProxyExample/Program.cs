// Fetches a URL through a SOCKS server and prints the status and the body:
//   dotnet run --project examples/SocksProxyExample -- <socks host> <socks port> <url> [Socks4|Socks4a|Socks5] [user password]
using System;
using System.Net.Http;
using IxteTor.SocksProxy;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: SocksProxyExample <socks host> <socks port> <url> [Socks4|Socks4a|Socks5] [user password]");
    return 2;
}

var version = args.Length > 3 ? Enum.Parse<SocksWebProxy.SocksVersion>(args[3], true) : SocksWebProxy.SocksVersion.Socks5;
var handler = new HttpClientHandler().UseSocksProxy(args[0], int.Parse(args[1]), version,
    args.Length > 4 ? args[4] : null, args.Length > 5 ? args[5] : null);

using var client = new HttpClient(handler);
using var response = await client.GetAsync(args[2]);
Console.WriteLine($"{(int)response.StatusCode} {response.StatusCode}");
Console.WriteLine(await response.Content.ReadAsStringAsync());
return 0;
