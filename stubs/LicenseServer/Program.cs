// Stand-in for the ObtaTec licence server (the vendor's site, not part of this project).
// A tiny HTTP program on 127.0.0.1 that refuses every request: HTTP 403 with a JSON message
// ({"message": "..."}) that LicenseClient shows. Point OBTATEC_LICENCA_URL at the address it prints.
//
//   dotnet run --project stubs/LicenseServer [port]      (no port or 0: any free port)
//
// The first line written is the base address ("http://127.0.0.1:PORT/"). It stops when its input
// closes (the tests keep it open while they run) or on Ctrl+C.
using System.Net;
using System.Net.Sockets;
using System.Text;

var porta = args.Length > 0 ? int.Parse(args[0]) : 0;
var ouvinte = new TcpListener(IPAddress.Loopback, porta);
ouvinte.Start();
Console.WriteLine($"http://127.0.0.1:{((IPEndPoint)ouvinte.LocalEndpoint).Port}/");
Console.Out.Flush();

_ = Task.Run(async () =>
{
    while (true)
    {
        var cliente = await ouvinte.AcceptTcpClientAsync();
        _ = Task.Run(() => Recusar(cliente));
    }
});

// Segue até a entrada fechar.
while (Console.In.ReadLine() is not null) { }
ouvinte.Stop();

static async Task Recusar(TcpClient cliente)
{
    using (cliente)
    {
        try
        {
            var fluxo = cliente.GetStream();
            var leitor = new StreamReader(fluxo, Encoding.ASCII);

            // Lê o pedido inteiro (cabeçalhos e corpo) antes de responder.
            int tamanho = 0;
            string? linha;
            while (!string.IsNullOrEmpty(linha = await leitor.ReadLineAsync()))
                if (linha.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    tamanho = int.Parse(linha["Content-Length:".Length..].Trim());
            var corpo = new char[tamanho];
            for (int lido = 0; lido < tamanho;)
            {
                int n = await leitor.ReadAsync(corpo, lido, tamanho - lido);
                if (n == 0) break;
                lido += n;
            }

            var json = Encoding.UTF8.GetBytes("{\"message\":\"Servidor de licenças de teste: este pedido foi recusado.\"}");
            var cabeca = Encoding.ASCII.GetBytes(
                "HTTP/1.1 403 Forbidden\r\nContent-Type: application/json; charset=utf-8\r\n" +
                $"Content-Length: {json.Length}\r\nConnection: close\r\n\r\n");
            await fluxo.WriteAsync(cabeca);
            await fluxo.WriteAsync(json);
        }
        catch (IOException) { }
    }
}
