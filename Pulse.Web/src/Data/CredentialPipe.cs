using System;
using System.Configuration;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pulse.Data
{
    /// <summary>
    /// Hands an explicit account's password to the service in memory, over a local named pipe, under a random handle
    /// the queued work names instead. Nothing of it is written to the database or a log. The pipe belongs to the
    /// service of this database: its name is the appSetting CredentialPipe.Name, else one derived from the database path.
    /// One deposit is one line of JSON; the service answers "ok" or the reason it refused.
    /// </summary>
    public static partial class CredentialPipe
    {
        /// <summary>A credential deposit (lower-case fields: the wire form the service reads).</summary>
        public sealed class Deposit
        {
            public string handle, domain, user, password, requestedBy, purpose, batchId;
        }

        public static string PipeName
        {
            get
            {
                var configured = ConfigurationManager.AppSettings["CredentialPipe.Name"];
                if (!string.IsNullOrEmpty(configured)) return configured;
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(Db.DatabasePath).ToLowerInvariant()));
                    return "ScomPulse.Credentials." + string.Concat(hash.Take(6).Select(b => b.ToString("x2")));
                }
            }
        }

        /// <summary>Delivers the deposit, waiting up to timeoutMs for the service; throws with a message fit for the user when it is not taken.</summary>
        public static void Send(Deposit deposit, int timeoutMs)
        {
            if (deposit == null || string.IsNullOrEmpty(deposit.handle)) throw new ArgumentException("A credential deposit needs a handle.");
            string answer;
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(timeoutMs);
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    writer.WriteLine(PulseJson.Serialize(deposit));
                    var read = new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                    answer = read.Wait(timeoutMs) ? read.Result : null;
                }
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException || ex is AggregateException)
            {
                throw new InvalidOperationException("The SCOM Pulse service is not accepting credentials (is it running?). Nothing was queued.");
            }
            if (answer != "ok")
                throw new InvalidOperationException("The SCOM Pulse service refused the credentials" + (string.IsNullOrEmpty(answer) ? "." : ": " + answer));
        }
    }
}
