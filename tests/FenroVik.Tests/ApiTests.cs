/*
 * Runs xUnit tests of CloudClient and ServerEngine against a Cloud fixture that each test creates
 * and disposes. Failures reported by HTTP status are checked by finding the code, such as 409 or
 * 429, in the IOException message. Rejected keys show up as an InvalidOperationException instead.
 * The server-side tests call ServerEngine directly with explicit times, so monitoring, queueing
 * and retry delays can be checked without waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FenroVik;
using FenroVik.Server;
using Xunit;

namespace FenroVik.Tests
{
    public class ApiTests
    {
        static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. A fresh id keeps each request or
        /// event from being taken as a repeat of an earlier one.
        /// </summary>
        static string NewId() { return Guid.NewGuid().ToString("N"); }

        [Fact]
        public void EnrollmentChecksSetupKeyAndRegistersOncePerRequest()
        {
            using (Cloud cloud = new Cloud())
            {
                // No store id or access key is set yet; these calls authenticate with the setup
                // key instead.
                CloudClient setup = new CloudClient(new ClientSettings { Endpoint = cloud.Url, AllowLoopbackHttp = true });
                SetupConnectionResult check = setup.CheckEnrollment(cloud.SetupKey, None);
                Assert.True(check.Ready && check.StorageWritable);
                Assert.Equal("alerts@vendor.example", check.CompanyEmail);
                EnrollmentRequest request = new EnrollmentRequest { RequestId = NewId(), CustomerName = "Joe's Café #1", CustomerEmail = "joe@cafe.example", KeepCount = 3, Time = "01:00", TimeZoneId = TimeZoneInfo.Local.Id };
                Enrolment first = setup.Enroll(cloud.SetupKey, request, None);
                // The expected store id follows from the customer name. Lower-cased, each run of
                // characters outside a to z and 0 to 9, including the é, becomes one hyphen:
                // "Joe's Café #1" gives "joe-s-caf-1".
                Assert.Equal("joe-s-caf-1", first.StoreId);
                Assert.True(File.Exists(Path.Combine(cloud.State, "enrolments", "joe-s-caf-1.cpbackup")));
                // Repeating the same RequestId must return the same access key rather than
                // register a second store.
                Assert.Equal(first.AccessKey, setup.Enroll(cloud.SetupKey, request, None).AccessKey);
                request.CustomerEmail = "other@cafe.example";
                // The same RequestId with different details must be refused with 409.
                Assert.Contains("409", Assert.Throws<IOException>(() => setup.Enroll(cloud.SetupKey, request, None)).Message);
                // A setup key of the right length but the wrong value fails with
                // InvalidOperationException, not with an HTTP status.
                Assert.Throws<InvalidOperationException>(() => setup.CheckEnrollment(new string('k', 44), None));
            }
        }

        [Fact]
        public void EnrollmentAllowsThirtyRequestsAMinute()
        {
            using (Cloud cloud = new Cloud())
            {
                CloudClient setup = new CloudClient(new ClientSettings { Endpoint = cloud.Url, AllowLoopbackHttp = true });
                // Thirty checks pass within the minute; the thirty-first must get 429.
                for (int i = 0; i < 30; i++) setup.CheckEnrollment(cloud.SetupKey, None);
                Assert.Contains("429", Assert.Throws<IOException>(() => setup.CheckEnrollment(cloud.SetupKey, None)).Message);
            }
        }

        [Fact]
        public void StatusAndProfileFollowTheStore()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop");
                CloudClient client = new CloudClient(settings);
                CloudStatus status = client.Status(None);
                Assert.True(status.Ready && status.MailReady);
                Assert.Equal("corner-shop", status.StoreId);
                StoreProfile profile = settings.Profile(); profile.Time = "02:30"; profile.Enabled = true;
                CloudStatus configured = client.Configure(profile, 5, None);
                Assert.Equal("02:30", configured.Profile.Time);
                Assert.True(configured.Profile.Enabled);
                Assert.Equal(5, client.Status(None).KeepCount);
                // A cloud keep count of 11 is outside the 1 to 10 range that
                // ClientSettings.Validate also enforces, so the server must answer 400.
                Assert.Contains("400", Assert.Throws<IOException>(() => client.Configure(profile, 11, None)).Message);
                // A different key of the same length must be rejected when the client connects.
                settings.ProtectedAccessKey = SafeIO.Protect(new string('x', 44));
                Assert.Throws<InvalidOperationException>(() => new CloudClient(settings).Status(None));
            }
        }

        [Fact]
        public void ActivationNeedsServerMail()
        {
            using (Cloud cloud = new Cloud(mail: false))
            {
                ClientSettings settings = cloud.Connect("corner-shop");
                StoreProfile profile = settings.Profile(); profile.Enabled = true;
                // Without server mail, turning the schedule on and sending a test email must both
                // give 409.
                Assert.Contains("409", Assert.Throws<IOException>(() => new CloudClient(settings).Configure(profile, 3, None)).Message);
                Assert.Contains("409", Assert.Throws<IOException>(() => new CloudClient(settings).TestEmail(None)).Message);
            }
        }

        [Fact]
        public void FailureEventQueuesOneEmailPerDay()
        {
            using (Cloud cloud = new Cloud())
            {
                CloudClient client = new CloudClient(cloud.Connect("corner-shop"));
                foreach (string message in new[] { "Disk full.", "Disk still full." })
                    client.SendEvent(new RunEvent { EventId = NewId(), RunId = NewId(), Kind = "Failure", Message = message, OccurredUtc = DateTime.UtcNow }, None);
                // Two failures on the same day must leave just one queued email.
                Assert.Single(cloud.Outbox());
                // A Kind the server does not know must be refused with 400.
                Assert.Contains("400", Assert.Throws<IOException>(() => client.SendEvent(new RunEvent { EventId = NewId(), RunId = NewId(), Kind = "Other", Message = "" }, None)).Message);
            }
        }

        [Fact]
        public void TestEmailGoesToBothRecipientsOnceAMinute()
        {
            using (Cloud cloud = new Cloud())
            {
                CloudClient client = new CloudClient(cloud.Connect("corner-shop"));
                client.TestEmail(None);
                // The second test within the minute is refused before anything has been delivered.
                Assert.Contains("429", Assert.Throws<IOException>(() => client.TestEmail(None)).Message);
                cloud.Engine().DeliverEmails(DateTime.UtcNow);
                // Both the vendor address and the store's address must get the test; sorting makes
                // the check independent of send order.
                Assert.Equal(new[] { "alerts@vendor.example | [FenroVik] Email delivery test · Store corner-shop", "corner-shop@customer.example | [FenroVik] Email delivery test · Store corner-shop" }, cloud.Mail.Sent.OrderBy(x => x));
                Assert.Equal(0, cloud.Engine().PendingEmails());
            }
        }

        /// <summary>A scheduled day with no run is reported once the grace has passed; a reported run covers its day.</summary>
        [Fact]
        public void MonitorReportsMissedDaysAndDeliversThem()
        {
            using (Cloud cloud = new Cloud())
            {
                ServerEngine engine = cloud.Engine();
                StoreProfile profile = cloud.Connect("corner-shop").Profile(); profile.Enabled = true; profile.CloudEnabled = false;
                DateTime now = DateTime.UtcNow;
                // Configuring the schedule four days in the past makes the three earlier days
                // scheduled days the monitor must account for.
                engine.Configure("corner-shop", new ProfileRequest { Profile = profile, KeepCount = 3 }, now.AddDays(-4));
                // Dates are taken in the profile's time zone so they match the dates in the outbox
                // file names.
                DateTime today = TimeZoneInfo.ConvertTimeFromUtc(now, TimeZoneInfo.FindSystemTimeZoneById(profile.TimeZoneId)).Date;
                DateTime missed = today.AddDays(-3), covered = today.AddDays(-2);
                // A local success 20 minutes after the covered day's due time counts as that day's
                // run; the missed day gets no event.
                engine.Event("corner-shop", new RunEvent { EventId = NewId(), RunId = NewId(), Kind = "LocalSuccess", Message = "Local ZIP verified.", OccurredUtc = profile.DueUtc(covered).AddMinutes(20) }, now);
                engine.Monitor(now);
                string[] outbox = cloud.Outbox().Select(Path.GetFileName).ToArray();
                Assert.Contains("corner-shop-failure-" + missed.ToString("yyyy-MM-dd") + ".json", outbox);
                Assert.DoesNotContain("corner-shop-failure-" + covered.ToString("yyyy-MM-dd") + ".json", outbox);
                engine.DeliverEmails(now);
                Assert.Contains("corner-shop@customer.example | [FenroVik] Scheduled backup missed · Store corner-shop", cloud.Mail.Sent);
                Assert.Contains("alerts@vendor.example | [FenroVik] Scheduled backup missed · Store corner-shop", cloud.Mail.Sent);
            }
        }

        [Fact]
        public void FailedDeliveryIsRetriedLaterForMissingRecipientsOnly()
        {
            using (Cloud cloud = new Cloud())
            {
                new CloudClient(cloud.Connect("corner-shop")).TestEmail(None);
                // Whole seconds, as the outbox file keeps its times.
                DateTime now = new DateTime(DateTime.UtcNow.AddSeconds(1).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
                // This engine's transport delivers the first message and fails the second, so one
                // recipient is done and one is left.
                new ServerEngine(cloud.State, cloud.Config, new FailingMail()).DeliverEmails(now);
                OutboxItem item = SafeIO.Read<OutboxItem>(cloud.Outbox().Single());
                Assert.Single(item.Delivered);
                // The failed recipient is due again two minutes after the attempt.
                Assert.Equal(now.AddMinutes(2), item.NextAttemptUtc);
                Assert.Contains("Email delivery failed", item.LastError);
                // One minute later the retry is not yet due, so nothing is sent.
                cloud.Engine().DeliverEmails(now.AddMinutes(1));
                Assert.Empty(cloud.Mail.Sent);
                // Three minutes later only the missing recipient is sent to, which empties the
                // outbox.
                cloud.Engine().DeliverEmails(now.AddMinutes(3));
                Assert.Single(cloud.Mail.Sent);
                Assert.Equal(0, cloud.Engine().PendingEmails());
            }
        }

        sealed class FailingMail : IMailTransport
        {
            int sent;
            /// <summary>
            /// The post-increment sees 0 on the first call, so only calls after the first throw.
            /// </summary>
            public void Send(ServerConfig config, string recipient, string subject, string body) { if (sent++ > 0) throw new IOException("SMTP unavailable"); }
        }
    }
}
