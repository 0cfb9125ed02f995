// Stand-in for VitaCOMgui's update server, not the real one: a plain HTTP server on the loopback
// that answers GET .../vitacom/latest_version with the version given on its command line and 404
// otherwise. VitaCOMgui reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT/), so the
// request line carries the program's own URL unchanged.
// Usage: UpdateServer VERSION [PORT]   (port 0 or none: any free port; prints "listening on http://127.0.0.1:PORT/")
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

static class UpdateServer
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: UpdateServer VERSION [PORT]");
            return 2;
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 0);
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:{0}/", ((IPEndPoint)listener.LocalEndpoint).Port);
        Console.Out.Flush();
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string request = reader.ReadLine() ?? "";
                for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) { }
                string[] parts = request.Split(' ');
                bool found = parts.Length > 1 && parts[0] == "GET" && parts[1].EndsWith("/vitacom/latest_version");
                Console.WriteLine("{0} -> {1}", request, found ? 200 : 404);
                byte[] body = Encoding.ASCII.GetBytes(found ? args[0] : "not found");
                byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                    found ? "200 OK" : "404 Not Found", body.Length));
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}
