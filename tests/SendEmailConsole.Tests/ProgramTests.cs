using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SendEmailConsole.Tests
{
    /// <summary>
    /// Запускает программу как её пользователи, в новой рабочей папке
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string Dir = Directory.CreateTempSubdirectory().FullName;

        [Theory]
        [InlineData("Не переданы необходимые параметры!", "from@example.org")]
        [InlineData("Адрес отправителя not-an-address неверный!", "not-an-address", "to@example.org")]
        [InlineData("Адрес получателя bad@@example.org неверный!", "from@example.org", "to@example.org,bad@@example.org")]
        public void RefusesBadInput(string message, params string[] args)
        {
            string output = Run(FreePort(), args);
            Assert.Contains(message, output);
            Assert.Contains(message, Log());
            // Любая попытка отправки на закрытый порт оставила бы эту ошибку
            Assert.DoesNotContain("Сообщение не отправлено!", output);
            Assert.DoesNotContain("Отправлено сообщение!", Log());
        }

        /// <summary>
        /// Запуск программы; после первой неудачной попытки она закрывается, а не ждёт 10 минут до следующей
        /// </summary>
        string Run(int port, params string[] args)
        {
            using var p = Start("SendEmailConsole.dll", port, args);
            string output = "";
            while (p.StandardOutput.ReadLine() is string line)
            {
                output += line + "\n";
                if (line.Contains("Сообщение не отправлено!"))
                    p.Kill(true);
            }
            p.WaitForExit();
            return output;
        }

        Process Start(string dll, int port, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["SMTP_HOST"] = "localhost";
            info.Environment["SMTP_PORT"] = port.ToString();
            info.Environment["SSL_CERT_FILE"] = Path.Combine(Dir, "mailbox", "cert.pem");
            return Process.Start(info);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        string Log()
        {
            return File.ReadAllText(Path.Combine(Dir, "SendingLOG.txt"));
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
