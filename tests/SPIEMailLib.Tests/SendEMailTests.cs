/*
 * Tests SendEMail against a small one-connection SMTP server running on loopback inside the test.
 * The server records every line it receives and answers through a reply function. This lets the
 * tests check the envelope and header lines that were sent, the SMTP status code reported back
 * when a recipient is refused, and the address format check.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SPIEMailLib;
using Xunit;

public class SendEMailTests
{
    // A one-message SMTP server on a free local port: answers each command with Reply(command)
    // and returns the whole dialogue it received.
    static (int Port, Task<string> Dialogue) Serve(System.Func<string, string> Reply)
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint once the
        // listener has started.
        var Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        // The server runs on its own task and takes a single client. The task's result is the full
        // received text, available once QUIT arrives or the client closes.
        var Dialogue = Task.Run(() =>
        {
            var Got = new StringBuilder();
            using (var Client = Listener.AcceptTcpClient())
            using (var Stream = Client.GetStream())
            using (var Reader = new StreamReader(Stream, Encoding.ASCII))
            using (var Writer = new StreamWriter(Stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                Writer.WriteLine("220 test");
                string Line;
                bool InData = false;
                while ((Line = Reader.ReadLine()) != null)
                {
                    Got.AppendLine(Line);
                    // While in message data, lines are recorded but not answered; a lone dot ends
                    // the message and gets 250.
                    if (InData) { if (Line == ".") { InData = false; Writer.WriteLine("250 queued"); } continue; }
                    // The reply function sees the command upper-cased, so matches such as DATA or
                    // RCPT ignore the client's case.
                    string Answer = Reply(Line.ToUpperInvariant());
                    Writer.WriteLine(Answer);
                    // A 354 reply switches to data mode, so the message body is not answered line
                    // by line.
                    if (Answer.StartsWith("354")) InData = true;
                    if (Line.ToUpperInvariant() == "QUIT") break;
                }
            }
            Listener.Stop();
            return Got.ToString();
        });
        return (((IPEndPoint)Listener.LocalEndpoint).Port, Dialogue);
    }

    /// <summary>
    /// DATA gets 354, QUIT gets 221, and every other command gets 250.
    /// </summary>
    static string Accept(string Cmd) => Cmd.StartsWith("DATA") ? "354 go" : Cmd == "QUIT" ? "221 bye" : "250 ok";

    [Fact]
    public void SendsTheMessageToEachRecipient()
    {
        var (Port, Dialogue) = Serve(Accept);
        string Err = "";
        int GlobalError = 0;
        using (var Mail = new SendEMail(null) { CopyToSender = false })
            Assert.True(Mail.SendEmail(ref Err, "Body text", "a@example.com; b@example.com", "", "Test subject",
                "alert@example.com", "Alerts", "reply@example.com", "127.0.0.1", "", "", Port, "", ref GlobalError), Err);
        // Blocks until the server task ends, so the whole dialogue is there before the checks.
        string Got = Dialogue.Result;
        Assert.Contains("MAIL FROM:<alert@example.com>", Got);
        // The semicolon-separated recipient list turns into one RCPT command per address.
        Assert.Contains("RCPT TO:<a@example.com>", Got);
        Assert.Contains("RCPT TO:<b@example.com>", Got);
        Assert.Contains("Subject: Test subject", Got);
        Assert.Contains("Reply-To: reply@example.com", Got);
        Assert.Equal(0, GlobalError);
    }

    [Fact]
    public void ARefusedRecipientGivesTheSmtpStatus()
    {
        // Every RCPT is refused with 550; all other commands are accepted as before.
        var (Port, Dialogue) = Serve(Cmd => Cmd.StartsWith("RCPT") ? "550 no such user" : Accept(Cmd));
        string Err = "";
        int GlobalError = 0;
        using (var Mail = new SendEMail(null))
            Assert.False(Mail.SendEmail(ref Err, "x", "nobody@example.com", "", "s", "alert@example.com", "",
                "", "127.0.0.1", "", "", Port, "", ref GlobalError));
        // The refusal's status code 550 comes back in GlobalError, and Err carries a non-empty
        // message.
        Assert.True(550 == GlobalError, Err);
        Assert.NotEqual("", Err);
    }

    [Fact]
    public void AddressFormatIsChecked()
    {
        // A domain without a dot fails, and so does an address with a space in place of the at
        // sign.
        Assert.True(SendEMail.IsValidEMailFormat("ops@example.com"));
        Assert.False(SendEMail.IsValidEMailFormat("ops@example"));
        Assert.False(SendEMail.IsValidEMailFormat("ops example.com"));
    }
}
