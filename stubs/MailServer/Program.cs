// Заглушка SMTP-сервера программы (mail.example:25) для работы на этой машине, а не сам сервер:
// слушает 127.0.0.1:<порт>, предлагает STARTTLS с самоподписанным сертификатом для localhost
// (записывается в <папка>/cert.pem), принимает вход только <пользователь>/<пароль> и сохраняет
// каждое принятое письмо как есть в <папка>/*.eml.
// Запуск: dotnet run --project stubs/MailServer -- <порт> <папка> <пользователь> <пароль>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

int port = int.Parse(args[0]);
string folder = Directory.CreateDirectory(args[1]).FullName;

var key = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("localhost");
request.CertificateExtensions.Add(san.Build());
var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(Path.Combine(folder, "cert.pem"), cert.ExportCertificatePem());

var options = new SmtpServerOptionsBuilder()
    .ServerName("localhost")
    .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(cert).AuthenticationRequired())
    .Build();

var listeners = new EndpointListenerFactory();
listeners.EndpointStarted += (s, e) => Console.WriteLine("Слушаю 127.0.0.1:" + port + ", письма в " + folder);
var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(listeners);
services.Add(new DelegatingUserAuthenticator((user, password) => user == args[2] && password == args[3]));
services.Add(new DelegatingMessageStoreFactory(c => new FolderStore(folder)));
await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);

class FolderStore : MessageStore
{
    readonly string Folder;

    public FolderStore(string folder)
    {
        Folder = folder;
    }

    public override async System.Threading.Tasks.Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, System.Buffers.ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        await File.WriteAllBytesAsync(Path.Combine(Folder, Guid.NewGuid() + ".eml"), System.Buffers.BuffersExtensions.ToArray(buffer), cancellationToken);
        return SmtpResponse.Ok;
    }
}
