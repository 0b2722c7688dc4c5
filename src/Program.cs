/*
 * Sends one email built from command-line arguments: a sender, a recipient list, and optionally
 * attachment paths and a subject. The sender and each recipient must match the same address
 * pattern. On any argument or address error the program prints and logs a message, then exits
 * without sending. The body comes from MessageBody.conf through getMessageBody, and
 * WriteEntryToLog appends timestamped entries to SendingLOG.txt. A failed send is retried every
 * ten minutes, so the process can stay blocked for nearly two hours.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;


namespace SendEmailConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            // Two to four arguments are accepted: args[0] is the sender, args[1] the recipients,
            // args[2] attachments or a subject, and args[3] a subject.
            if (args.Length != 4 && args.Length != 3 && args.Length != 2)
            {
                Console.WriteLine("Не переданы необходимые параметры!");
                WriteEntryToLog("Не переданы необходимые параметры!");
                return;
            }

            if (!Regex.IsMatch(args[0], @"^(?(\"")(\"".+?\""@)|(([0-9a-zA-Z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-zA-Z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,6}))$"))
            {
                Console.WriteLine("Адрес отправителя " + args[0] + " неверный!");
                WriteEntryToLog("Адрес отправителя " + args[0] + " неверный!");
                return;
            }

            var recipients = args[1];
            string[] addresses = recipients.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Аргумент без единого адреса проверяется целиком и отвергается как неверный
            if (addresses.Length == 0)
                addresses = new string[] { recipients };
            // The first recipient that fails the pattern ends the program, so nothing is sent to
            // the remaining valid recipients.
            for (int i = 0; i < addresses.Length; i++)
            {
                if (!Regex.IsMatch(addresses[i], @"^(?(\"")(\"".+?\""@)|(([0-9a-zA-Z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-zA-Z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,6}))$"))
                {
                    Console.WriteLine("Адрес получателя " + addresses[i] + " неверный!");
                    WriteEntryToLog("Адрес получателя " + addresses[i] + " неверный!");
                    return;
                }
            }

            

            SmtpClient Smtp = new SmtpClient(Environment.GetEnvironmentVariable("SMTP_HOST") ?? "mail.example");
            Smtp.Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "25");
            Smtp.Timeout = 60000;
            Smtp.UseDefaultCredentials = false;
            Smtp.Credentials = new NetworkCredential("mailer@mail.example", "<SMTP_PASSWORD>");
            Smtp.EnableSsl = true;
            int CountPassing = 0;
            string To = string.Join(", ", addresses);
            string From = args[0];
            // Only a fourth argument sets the subject here; otherwise it starts as "default" and
            // may be replaced below.
            string Subject = args.Length == 4 ? args[3] : "default";
            string Body = getMessageBody("MessageBody.conf");
            var attch = args.Length > 2 ? args[2] : "";
            // убираем пустые записи
            string[] attachmentPaths = attch.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // With three arguments, a third argument that is not a single existing file is taken
            // as the subject instead. For example, "Report" gives attachmentPaths ["Report"], no
            // such file exists, so Subject becomes "Report". The whole string is checked, so a
            // comma-separated list never takes this branch.
            if (attachmentPaths.Length == 1 && !File.Exists(attch))
            {
                Subject = args.Length == 3 ? args[2] : Subject;
            }

            // MailMessage takes To as the checked addresses joined by commas, so recipients may be
            // separated by commas or spaces.
            MailMessage msg = new MailMessage(From, To, Subject, Body);
            string geted_attachments = "";
            // Paths that do not exist are skipped silently, so the log lists only the files that
            // were actually attached.
            for (int i = 0; i < attachmentPaths.Length; i++)
            {
                if (File.Exists(attachmentPaths[i]))
                {
                    msg.Attachments.Add(new Attachment(attachmentPaths[i], DMimeTypes.MimeTypes.GetType(attachmentPaths[i])));
                    geted_attachments += attachmentPaths[i] + ", ";
                }
                        
            }

            // This removes the trailing ", " separator, so "a.txt, b.pdf, " becomes "a.txt,
            // b.pdf". An empty string stays empty.
            if (geted_attachments.Length > 1)
                geted_attachments = geted_attachments.Substring(0, geted_attachments.Length - 2);
            


            bool sended = false;

            // The log text is built once, so a first send and a retried send log the same entry.
            var SendEntry = @"Отправлено сообщение! Отправитель: " + From + "; Получатели: " + To + "; Тема: " + Subject + "; Вложения: " + geted_attachments;

            // Первая попытка отправить сообщение
            try
            {
                Smtp.Send(msg);
                sended = true;
                WriteEntryToLog(SendEntry);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[" + DateTime.Now.ToString() + "] Сообщение не отправлено! Ошибка: {0}\r\n Повторная попытка через 10 минут.\r\n\r\n", ex.Message);
                WriteEntryToLog(ex.Message);
                WriteEntryToLog(ex.ToString());
            }
            
            // Если первая попытка проваливается, то попытаться отправить сообщение до 11 раз
            while (!sended && CountPassing <= 10)
            {
                // 600000 ms is ten minutes. There are at most 11 waits, which adds up to 110
                // minutes before the program gives up.
                Thread.Sleep(600000);                

                try
                {
                    Smtp.Send(msg);                    
                    sended = true;
                    WriteEntryToLog(SendEntry);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[" + DateTime.Now.ToString() + "] Сообщение не отправлено! Ошибка: {0}\r\n Повторная попытка через 10 минут.\r\n\r\n", ex.Message);
                    WriteEntryToLog(ex.Message);
                    WriteEntryToLog(ex.ToString());
                }
                CountPassing += 1;
            }
            
        }

        /// <summary>
        /// Получение содержимого тела письма
        /// </summary>
        /// <param name="fileName">полный путь к файлу</param>
        static string getMessageBody(string fileName)
        {
            // If the file is missing or unreadable, the error is logged and "" is returned, so the
            // message is still sent with an empty body.
            string body = "";

            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    body = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                WriteEntryToLog("Ошибка при определении тела письма! " + ex.Message);
            }

            return body;
        }

        /// <summary>
        /// Запись информации в лог
        /// </summary>
        /// <param name="Entry">сообщение</param>
        static void WriteEntryToLog(string Entry)
        {
            try
            {
                // The file is reopened in append mode for each entry, with a path relative to the
                // working directory. Any failure is swallowed, so logging can never stop the send
                // or the retry loop.
                using (TextWriter w = new StreamWriter("SendingLOG.txt", true))
                {
                    w.WriteLine("[" + DateTime.Now.ToString() + "] " + Entry);
                }
            }
            catch
            {
            }
        }
    }
}
