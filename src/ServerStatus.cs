/*
 * Tests whether a host and port accept a TCP connection within three seconds. It reports null when
 * there is nothing to try, false on refusal, timeout or any error, and true when the socket
 * connected.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PrilaLio.Launcher
{
    internal static class ServerStatus
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

        // Null = não deu para tentar (sem host configurado). False = recusou,
        // estourou o tempo ou caiu no meio da espera.
        public static async Task<bool?> Check(string host, int port)
        {
            // DNS ruim (domínio em troca) é situação do servidor, não do
            // launcher: relatório ao usuário, nunca travamento.
            if (string.IsNullOrWhiteSpace(host) || port < 1 || port > 65535)
                return null;

            TcpClient client = null;
            try
            {
                client = new TcpClient();
                Task connect = client.ConnectAsync(host.Trim(), port);
                // Races the connect against the timeout; the task that finishes first decides the
                // result.
                if (await Task.WhenAny(connect, Task.Delay(Timeout)).ConfigureAwait(false) != connect)
                {
                    // The abandoned connect can still fault after the client is closed. Attaching
                    // a handler observes that fault, so it is not left as an unobserved task
                    // exception.
                    Observe(connect);
                    return false;
                }
                await connect.ConfigureAwait(false);
                // Reports whether the socket is connected at this moment.
                return client.Connected;
            }
            catch (Exception) { return false; }
            finally { try { if (client != null) client.Close(); } catch (Exception) { } }
        }

        private static void Observe(Task t)
        {
            t.ContinueWith(delegate(Task x)
            {
                // Reading Exception marks the fault as observed.
                GC.KeepAlive(x.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
