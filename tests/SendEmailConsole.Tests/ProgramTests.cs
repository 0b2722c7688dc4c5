/*
 * Runs the console program as a separate dotnet process in a new temporary folder and checks what
 * it prints, its SendingLOG.txt log and, when a stub SMTP server was started on a free loopback
 * port, the single .eml file saved in mailbox. Both processes get the same SMTP_HOST, SMTP_PORT
 * and SSL_CERT_FILE settings. StartServer has to run before Run so the program finds a listening
 * server. Dispose stops the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SendEmailConsole.Tests
{
    /// <summary>
    /// Запускает программу как её пользователи, в новой рабочей папке, и при необходимости заглушку SMTP-сервера
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder and its
        /// files never mix with another test's.
        /// </summary>
        readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Stays null unless StartServer was called; Dispose relies on that.
        /// </summary>
        Process Server;
        /// <summary>
        /// Exit code of the last Run call.
        /// </summary>
        int ExitCode;

        [Theory]
        [InlineData("Не переданы необходимые параметры!", "from@example.org")]
        [InlineData("Адрес отправителя not-an-address неверный!", "not-an-address", "to@example.org")]
        [InlineData("Адрес получателя bad@example неверный!", "from@example.org", "to@example.org,bad@example")]
        [InlineData("Адрес получателя  неверный!", "from@example.org", "")]
        public void RefusesBadInput(string message, params string[] args)
        {
            // Nothing listens on this port, so any attempt to send would fail.
            string output = Run(FreePort(), args);
            Assert.Contains(message, output);
            Assert.Contains(message, Log());
            // Программа закончилась сама и без сбоя: попытку отправки на закрытый порт прервал бы Run
            Assert.Equal(0, ExitCode);
            Assert.DoesNotContain("Отправлено сообщение!", Log());
        }

        [Fact]
        public void SendsBodyAndExistingAttachments()
        {
            File.WriteAllText(Path.Combine(Dir, "MessageBody.conf"), "Hello body");
            File.WriteAllText(Path.Combine(Dir, "a.pdf"), "%PDF");
            File.WriteAllText(Path.Combine(Dir, "b.txt"), "b");
            // missing.doc does not exist, so the log must list only a.pdf and b.txt. Recipients
            // are separated by a comma, a comma and a space, or a space, yet the mail shows them
            // joined with ", ".
            Run(StartServer(), "from@example.org", "to@example.org, to2@example.org to3@example.org", "a.pdf,b.txt,missing.doc", "Report");
            string mail = Mail();
            Assert.Contains("From: from@example.org", mail);
            Assert.Contains("To: to@example.org, to2@example.org, to3@example.org", mail);
            Assert.Contains("Subject: Report", mail);
            Assert.Contains("Hello body", mail);
            Assert.Contains("Content-Type: application/pdf; name=a.pdf", mail);
            Assert.Contains("Content-Type: text/plain; name=b.txt", mail);
            Assert.Contains("Отправлено сообщение!", Log());
            Assert.EndsWith("Вложения: a.pdf, b.txt", Log().TrimEnd());
        }

        [Fact]
        public void ThirdArgumentThatIsNoFileIsSubject()
        {
            // No MessageBody.conf exists, so the body error is logged, and the third argument
            // names no file, so it is used as the subject.
            Run(StartServer(), "from@example.org", "to@example.org", "Just a subject");
            string mail = Mail();
            Assert.Contains("Subject: Just a subject", mail);
            Assert.DoesNotContain("Content-Disposition: attachment", mail);
            Assert.Contains("Ошибка при определении тела письма!", Log());
            Assert.Contains("Отправлено сообщение!", Log());
        }

        [Fact]
        public void ReportsFailedSend()
        {
            string output = Run(FreePort(), "from@example.org", "to@example.org");
            Assert.Contains("Сообщение не отправлено!", output);
            Assert.Contains("Connection refused", Log());
        }

        /// <summary>
        /// Запуск программы; после первой неудачной попытки она закрывается, а не ждёт 10 минут до следующей
        /// </summary>
        string Run(int port, params string[] args)
        {
            using var p = Start("SendEmailConsole.dll", port, args);
            string output = "";
            // ReadLine returns null once the process closes its output, which ends the loop,
            // including after Kill.
            while (p.StandardOutput.ReadLine() is string line)
            {
                output += line + "\n";
                // Kill(true) also ends any child processes, so the stream closes instead of
                // waiting out the retry pause.
                if (line.Contains("Сообщение не отправлено!"))
                    p.Kill(true);
            }
            p.WaitForExit();
            ExitCode = p.ExitCode;
            return output;
        }

        int StartServer()
        {
            int port = FreePort();
            Server = Start("MailServer.dll", port, port.ToString(), "mailbox", "mailer@mail.example", "<SMTP_PASSWORD>");
            // Blocks until the server prints its first line, which it writes once the endpoint has
            // started, so the port is open before Run.
            Server.StandardOutput.ReadLine();
            return port;
        }

        Process Start(string dll, int port, params string[] args)
        {
            // The working directory is the test folder, so relative names such as
            // MessageBody.conf, SendingLOG.txt and the server's mailbox folder all resolve inside
            // it.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["SMTP_HOST"] = "localhost";
            info.Environment["SMTP_PORT"] = port.ToString();
            // Points at the self-signed certificate that the stub writes into mailbox, so a TLS
            // client that reads this variable can accept it.
            info.Environment["SSL_CERT_FILE"] = Path.Combine(Dir, "mailbox", "cert.pem");
            return Process.Start(info);
        }

        static int FreePort()
        {
            // Port 0 makes the system pick a free port, which is read back before the listener is
            // stopped.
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

        string Mail()
        {
            // Single throws unless exactly one message was saved.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(Dir, "mailbox"), "*.eml").Single());
        }

        public void Dispose()
        {
            Server?.Kill(true);
            Directory.Delete(Dir, true);
        }
    }
}
