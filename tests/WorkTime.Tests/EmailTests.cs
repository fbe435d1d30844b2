using System;
using System.IO;
using System.Linq;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Syncfusion.XlsIO;
using Xunit;

namespace WorkTime.Tests
{
	// Against the mail servers of .ci/mail (MAIL_* settings as there; any user name).
	public class EmailTests : DeviceTest, IDisposable
	{
		static string Env(string name, string value) => Environment.GetEnvironmentVariable("MAIL_" + name) ?? value;
		static readonly string MailHost = Env("HOST", "127.0.0.1"), Pass = Env("PASS", "worktime");
		static readonly int Imap = int.Parse(Env("IMAP_PORT", "10143")), Smtp = int.Parse(Env("SMTP_PORT", "10025"));
		/// <summary>
		/// Eight random hex digits give each run its own mailbox, so no earlier run's letters are
		/// found.
		/// </summary>
		static string NewUser(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8) + "@localhost";
		readonly string User = NewUser("worktime");

		string S(int id) => App.MainActivity.GetString(id);

		/// <summary>
		/// EmailEnable is tapped, so it toggles; the report test taps it again to turn mail off.
		/// </summary>
		string Settings(string pass) => Run("menu nav_preferences", "tap EmailEnable", "tap EmailSets", "pref SourceEmail " + User, "pref SourceEmailPass " + pass,
			"pref SmtpServer " + MailHost, "pref SmtpPort " + Smtp, "pref ImapServer " + MailHost, "pref ImapPort " + Imap, "pref SslEnable false");

		// Sends from a new mailbox and waits for the reply to it.
		MimeMessage Ask(string from, string subject)
		{
			var letter = new MimeMessage(new[] { MailboxAddress.Parse(from) }, new[] { MailboxAddress.Parse(User) }, subject ?? "", new TextPart("plain"));
			// A null subject removes the header altogether, which differs from an empty subject.
			if (subject == null)
				letter.Headers.Remove(HeaderId.Subject);
			using (var smtp = new SmtpClient())
			using (var imap = new ImapClient())
			{
				smtp.Connect(MailHost, Smtp, SecureSocketOptions.None);
				smtp.Authenticate(from, Pass);
				smtp.Send(letter);
				imap.Connect(MailHost, Imap, SecureSocketOptions.None);
				imap.Authenticate(from.ToLower(), Pass);
				imap.Inbox.Open(FolderAccess.ReadOnly);
				// The loop polls up to 100 times, 300 ms apart, about 30 s. NoOp lets the server
				// report new mail. Only the newest letter is checked, and only a reply to this one
				// counts.
				for (int i = 0; i < 100; i++, Thread.Sleep(300), imap.NoOp())
					if (imap.Inbox.Count > 0 && imap.Inbox.GetMessage(imap.Inbox.Count - 1) is MimeMessage reply && reply.InReplyTo == letter.MessageId)
						return reply;
			}
			throw new TimeoutException(subject);
		}

		[Fact]
		public void TheSettingsCheckFindsItsLetterOnlyWithTheRightPassword()
		{
			StartMain();
			Settings(Pass);
			foreach (var (pass, result) in new[] { (Pass, Resource.String.SettingsEmailIsCorrect), ("wrong", Resource.String.SettingsEmailIsIncorrect) })
			{
				Run("pref SourceEmailPass " + pass);
				string summary = "\"" + S(result) + "\"";
				Run("tap CheckEmailButton");
				// The check gets up to 100 × 200 ms = 20 s to set its summary.
				for (int i = 0; i < 100 && !Run("screen").Contains(summary); i++)
					Thread.Sleep(200);
				Assert.Contains("CheckEmailButton Preference \"" + S(Resource.String.pref_CheckEmailButton) + "\" " + summary, Run("screen"));
			}
		}

		[Fact]
		public void AnAllowedSenderGetsTheReportOrTheHelpAndAStrangerTheRefusalTillTheSwitchIsOff()
		{
			StartMain("Ann,1");
			Run("item listViewWorkers 0", "tap buttonIN");
			string boss = NewUser("Boss"), today = DateTime.Today.ToString("dd.MM.yyyy");
			Settings(Pass);
			// The entries are split on "; ". The sender is listed in upper case and still matches,
			// so the comparison ignores case.
			Run("pref AllowEmails x@y.org; " + boss.ToUpper());
			Resume();

			MimePart xlsx = Ask(boss, today).Attachments.OfType<MimePart>().Single();
			// The file name is WTR_<from>-<to>.xlsx; here both dates are today.
			Assert.Equal("WTR_" + today + "-" + today + ".xlsx", xlsx.FileName);
			var stream = new MemoryStream();
			xlsx.Content.DecodeTo(stream);
			stream.Position = 0;
			// A2 is the first employee, below the header row.
			Assert.Equal("Ann", new ExcelEngine().Excel.Workbooks.Open(stream).Worksheets[0].Range["A2"].Text);

			MimeMessage help = Ask(boss, "report please");
			Assert.Contains(S(Resource.String.helpmessageemail), help.TextBody);
			Assert.Empty(help.Attachments);
			// A letter with no subject also gets the help.
			Assert.Contains(S(Resource.String.helpmessageemail), Ask(boss, null).TextBody);
			Assert.Contains(S(Resource.String.fromnotcorrectdomen), Ask(NewUser("stranger"), today).Subject);

			Run("menu nav_preferences", "tap EmailEnable");
			// Turning mail off ends the checker thread within 5 s.
			Assert.True(App._ThreadStartEmailServer.Join(5000));
		}

		[Fact]
		public void ASubjectIsADateAPeriodOrDaysOfThisMonth()
		{
			// month is the first day of this month, so "5" means month + 4 days, the 5th.
			DateTime month = DateTime.Today.AddDays(1 - DateTime.Today.Day);
			// A "Re: " prefix is skipped, and ',' is accepted in a date as well as '.'.
			foreach (var (subject, from, to) in new[] { ("17.01.2020", new DateTime(2020, 1, 17), new DateTime(2020, 1, 17)),
				("Re: 15.01.2020 - 21,02,2020", new DateTime(2020, 1, 15), new DateTime(2020, 2, 21)), ("5", month.AddDays(4), month.AddDays(4)), ("3-7", month.AddDays(2), month.AddDays(6)) })
			{
				Assert.True(EmailChecker.ParseSubject(subject));
				Assert.Equal(new[] { from, to }, new[] { EmailChecker.startDate, EmailChecker.endDate });
			}
			// "32" is no day, and three dates make no period.
			Assert.DoesNotContain(new[] { "report please", "32", "1.1.2020-2.2.2020-3.3.2020" }, EmailChecker.ParseSubject);
		}

		/// <summary>
		/// Re-implementing IDisposable makes xUnit call this method, which then runs
		/// DeviceTest.Dispose.
		/// </summary>
		void IDisposable.Dispose()
		{
			App._ThreadStartEmailServer?.Abort();
			Dispose();
		}
	}
}
