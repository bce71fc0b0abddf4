using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace SMSSchedulerConsole.Tests
{
    /// <summary>
    /// The program run under Mono against the stand-ins, and what it sent and logged.
    /// </summary>
    public class SMSRunTests
    {
        static string[] LogRows(ProgramRun run)
        {
            // Joins the columns with "|"; a NULL column becomes empty text, so a row with no
            // receivers reads "|1|No Record Found".
            return run.Sql("SELECT Receivers, Status, StatusMessage FROM SMSLog ORDER BY ID").Select(row => string.Join("|", row)).ToArray();
        }

        [Fact]
        public void DuePairSendsOneTextPerRecipientAndIsNotDueAgain()
        {
            using ProgramRun run = new ProgramRun();
            // An empty number (1003) and a NULL number (1004, added here) must both end up as
            // failed log rows rather than texts.
            run.Sql("UPDATE Employee SET Mobile_Number = '' WHERE SwipeCardNo = '1003'");
            run.Sql("INSERT INTO Employee VALUES ('1004', 'Kiran Shah', NULL, 1, 1)");
            run.RunProgram();

            // Today's date in dd-MM-yyyy goes into the text, and {0} takes each recipient's name.
            string text = "Dear {0}, staff of your group are absent on " + DateTime.Now.ToString("dd-MM-yyyy") + " (continuous absence is reported after 3 days).&sender=TCHECK";
            Assert.Equal(new[] { "to=9876500001&text=" + string.Format(text, "Ravi Kumar"), "to=9876500002&text=" + string.Format(text, "Anita Rao") },
                run.Outbox.Select(line => line.Substring(20)));
            Assert.Equal(new[] { "1001|1|Fine", "1002|1|Fine",
                "1003|0|Mobile Number is not configured for the following recipient: 1003",
                "1004|0|Mobile Number is not configured for the following recipient: 1004" }, LogRows(run));
            Assert.Contains("Message : Mobile Number is not configured for the following recipient: 1003", run.LogFile);
            Assert.Contains("Message : Mobile Number is not configured for the following recipient: 1004", run.LogFile);

            // A second run on the same database must send and log nothing new, because the pair
            // already handled is no longer due.
            run.RunProgram();
            Assert.Equal(2, run.Outbox.Length);
            Assert.Equal(4, LogRows(run).Length);
        }

        [Fact]
        public void WhatWasNotSentIsRecorded()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // Marks every employee present today by local date, so nobody is absent; the run
                // logs one status-1 row with no receivers.
                run.Sql("INSERT INTO Attendance SELECT SwipeCardNo, date('now', 'localtime') FROM Employee");
                run.RunProgram();
                Assert.Empty(run.Outbox);
                Assert.Equal(new[] { "|1|No Record Found" }, LogRows(run));
                Assert.Contains("Message : No Record Found", run.LogFile);
            }
            using (ProgramRun run = new ProgramRun())
            {
                // Points the template at a group with no recipients, which gives one status-0 row
                // with no receivers.
                run.Sql("UPDATE SMSTemplate SET UserGroupID = 99");
                run.RunProgram();
                Assert.Empty(run.Outbox);
                Assert.Equal(new[] { "|0|Recipients are not available for configured Usergroup" }, LogRows(run));
                Assert.Contains("Message : Recipients are not available for configured Usergroup", run.LogFile);
            }
            using (ProgramRun run = new ProgramRun())
            {
                // Uses a freshly freed port that nothing listens on, so every send fails with a
                // WebException.
                run.Sql("UPDATE SMSGatewayConfiguration SET ServiceUrl = @url", ("@url", "http://127.0.0.1:" + ProgramRun.FreePort() + "/send?to=MobileNo&text=SMSText"));
                run.RunProgram();
                Assert.Empty(run.Outbox);
                Assert.All(LogRows(run).Take(2), row => Assert.Contains("|0|System.Net.WebException", row));
                Assert.Contains("Error in SMS Triggering : ", run.LogFile);
                Assert.Contains("Recipient: Anita Rao", run.LogFile);
            }
            using (ProgramRun run = new ProgramRun())
            {
                run.Sql("INSERT INTO SMSTemplate VALUES (2, 'Late Alert', 'Hi {User Name}, late staff today.', 1, 0, 1)");
                run.Sql("CREATE TRIGGER LogRefused BEFORE INSERT ON SMSLog WHEN CAST(NEW.TemplateID AS INTEGER) = 1 BEGIN SELECT RAISE(FAIL, 'SMS log refused the row'); END");
                run.RunProgram();
                Assert.Contains("Template Name:Absent Alert" + Environment.NewLine + "Shift ID:1" + Environment.NewLine + "Message : System.Data.SqlClient.SqlException", run.LogFile);
                // No remaining row can belong to template 1, so these rows come from template 2: a
                // failure while handling one template does not stop the next.
                Assert.Equal(new[] { "1001|1|Fine", "1002|1|Fine", "1003|0|Mobile Number is not configured for the following recipient: 1003" }, LogRows(run));
            }
        }

        [Fact]
        public void MissingGatewayOrActiveTemplateIsWrittenToTheFileOnly()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // Without a gateway row, and below without an active template, the reason goes to
                // the text file only and SMSLog stays empty.
                run.Sql("DELETE FROM SMSGatewayConfiguration");
                run.RunProgram();
                Assert.Contains("Message : To check SMS gateway details are configured in SMS Gateway Configuratioin", run.LogFile);
                Assert.Empty(LogRows(run));
            }
            using (ProgramRun run = new ProgramRun())
            {
                run.Sql("UPDATE SMSTemplate SET IsActive = 0");
                run.RunProgram();
                Assert.Contains("Message : Templates are not in active mode", run.LogFile);
                Assert.Empty(LogRows(run));
            }
        }

        [Fact]
        public void ContinuousAbsentIsHandledForTheFirstDueShiftOnly()
        {
            using ProgramRun run = new ProgramRun();
            // Only the continuous-absent template stays active, and a second shift at 00:00 is
            // also due, so the log must show that just shift 1 was handled.
            run.Sql("UPDATE SMSTemplate SET IsActive = 0");
            run.Sql("INSERT INTO SMSTemplate VALUES (2, 'Continuous Absent', 'Dear {User Name}, staff absent for {Count} days.', 1, 0, 1)");
            run.Sql("INSERT INTO Shift VALUES (2, 'Second', '00:00')");
            run.RunProgram();

            Assert.Equal(2, run.Outbox.Length);
            Assert.EndsWith("&text=Dear Ravi Kumar, staff absent for 3 days.&sender=TCHECK", run.Outbox[0]);
            // SQLite returns integers as long, hence 1L.
            Assert.Equal(new object[] { 1L }, run.Sql("SELECT DISTINCT ShiftID FROM SMSLog").Select(row => row[0]));
        }

        /// <summary>
        /// SMSTriggering on .NET's SqlClient, with the connection string of the run's config file.
        /// </summary>
        [Fact]
        public void GettingDataFromDatabaseReturnsThePlainQueryAsANamedTable()
        {
            using ProgramRun run = new ProgramRun();
            // Points the configuration system at the run's config file, so SMSTriggering reads its
            // encrypted connection string from there.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", run.ConfigFile);
            SMSTriggering triggering = new SMSTriggering();

            DataTable table = triggering.GettingDataFromDatabase("SELECT Name, Mobile_Number FROM Employee WHERE UserGroupID = 1 ORDER BY SwipeCardNo", "Recipients");
            Assert.Equal("Recipients", table.TableName);
            Assert.Equal(new[] { "Ravi Kumar", "Anita Rao", "Suresh Iyer" }, table.Rows.Cast<DataRow>().Select(row => (string)row["Name"]));
            Assert.Equal(DBNull.Value, table.Rows[2]["Mobile_Number"]);

            SqlException exception = Assert.Throws<SqlException>(() => triggering.GettingDataFromDatabase("SELECT * FROM NoSuchTable", "Missing"));
            Assert.Contains("no such table", exception.Errors[0].Message);
        }
    }
}
