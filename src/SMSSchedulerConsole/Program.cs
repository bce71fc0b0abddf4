/*
 * Console job that sends scheduled SMS messages. Main creates a Program and runs GetSMSSchedule
 * once. That method loads the gateway settings and active templates, then walks every shift for
 * every template and asks the database whether the pair has reached its trigger time. For each
 * pair that fires, it loads the recipients and sends one HTTP GET per recipient that has a mobile
 * number. Sends, skipped recipients and empty results are recorded in the SMS log table through
 * InsertLogDetails, and problems and empty results are also appended to a text file by
 * WriteErrorLog. All database work goes through the one SMSTriggering instance held in objSms.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.IO;

namespace SMSSchedulerConsole
{
    class Program
    {
        /// <summary>
        /// Created together with the Program; its constructor decrypts the connection string, so an
        /// exception there ends the program before GetSMSSchedule runs.
        /// </summary>
        SMSTriggering objSms = new SMSTriggering();
        /// <summary>
        /// Holds the shift rows, which are reloaded for each template in the outer loop of
        /// GetSMSSchedule.
        /// </summary>
        DataTable gdtShift;

        static void Main(string[] args)
        {
            Program obj = new Program();
			obj.GetSMSSchedule();
        }

       
        /// <summary>
        /// Expects the template procedure to return two tables. Table 0 holds gateway settings, and
        /// only its first row is read. Table 1 holds the active templates. An exception while
        /// handling one template and shift is written to the log file and the run goes on with the
        /// next pair; any other exception ends the run and is written to the log file too.
        /// </summary>
        public void GetSMSSchedule()
        {
            try
            {
                DataSet dsTemplateDetails = objSms.GettingDataset("Proc_TA_SelectTemplateDetailsForSMSTriggering");
                string strDestinationKey = string.Empty;
                string strMessageKey = string.Empty;
                string strServiceUrl = string.Empty;
                
                // Table 1 is read in the test below, so a result with only one table throws, and
                // the outer catch logs it and ends the run.
                if (dsTemplateDetails.Tables.Count > 0)
                {

                    // A gateway row and at least one active template are both needed before
                    // anything is sent; otherwise the else branch writes which one is missing.
                    if ((dsTemplateDetails.Tables[0].Rows.Count > 0) && (dsTemplateDetails.Tables[1].Rows.Count > 0))
                {
                        int IsTrigger;
                        foreach (DataRow drConfigSettings in dsTemplateDetails.Tables[1].Rows)
                    {
                        // The shift list is fetched again for each template, which costs one
                        // database call per template row.
                        gdtShift = objSms.GettingDataTable("Proc_Ta_GettingShiftDetailsForSMS");
                        foreach (DataRow drShift in gdtShift.Rows)
                        {
                            try
                            {
                                IsTrigger = 0;

                                Console.WriteLine("Template Name:" + Convert.ToString(drConfigSettings["TemplateName"]));
                                Console.WriteLine("ShiftID:" + Convert.ToString(drShift["Shift_Id"]));
                                SqlParameter paramTemplateName = new SqlParameter("@TemplateName", Convert.ToString(drConfigSettings["TemplateName"]));
                                SqlParameter paramshiftid = new SqlParameter("@ShiftID", Convert.ToString(drShift["Shift_Id"]));
                                SqlParameter[] paramCollect = new SqlParameter[] { paramTemplateName, paramshiftid };
                                // Only a scalar result of exactly 1 lets this pair go on, and any
                                // other integer skips it without a log entry. A null or non-int
                                // result throws in the cast inside SP_ExecuteWithReturn and is
                                // logged by the catch below.
                                IsTrigger = objSms.SP_ExecuteWithReturn(paramCollect, "Proc_TA_CheckingShiftTimingsReachedTriggeringTime");
                                if (IsTrigger == 1)
                            {
                                // The gateway row is read again for every pair that fires; a
                                // DBNull value passes this null test, and Convert.ToString turns
                                // it into an empty string.
                                if (dsTemplateDetails.Tables[0].Rows[0]["ServiceUrl"] != null)
                                    strServiceUrl = Convert.ToString(dsTemplateDetails.Tables[0].Rows[0]["ServiceUrl"]);

                                if (dsTemplateDetails.Tables[0].Rows[0]["DestinationKey"] != null)
                                    strDestinationKey = Convert.ToString(dsTemplateDetails.Tables[0].Rows[0]["DestinationKey"]);

                                if (dsTemplateDetails.Tables[0].Rows[0]["MessageKey"] != null)
                                    strMessageKey = Convert.ToString(dsTemplateDetails.Tables[0].Rows[0]["MessageKey"]);

                                SqlParameter paramtemplatenames = new SqlParameter("@TemplateName", Convert.ToString(drConfigSettings["TemplateName"]));
                                SqlParameter paramshiftids = new SqlParameter("@ShiftID", Convert.ToString(drShift["Shift_Id"]));
                                SqlParameter[] paramCollectshift = new SqlParameter[] { paramtemplatenames, paramshiftids };
                                // Table 0 is read as one row with the message text and values for
                                // this run (Message, ExceptionReceivedEmployees, TemplateName,
                                // next), and table 1 as the recipients, with Mobile_Number,
                                // Receivers, TemplateID and SwipeCardNo.
                                DataSet dsEmployees = objSms.GettingDataset(paramCollectshift, "Proc_TA_SelectEmployeeDetailsForSmsTriggering");
                                // Assigned only in the skip branches, where it holds the message
                                // with the user placeholder filled in for the log row; if the
                                // message has no placeholder it keeps the empty value or the value
                                // left by an earlier recipient of this pair.
                                string strNewMessage = string.Empty;
                                if (dsEmployees.Tables.Count > 0)
                                {
                                    // A Message equal to "NO" takes the same "No Record Found"
                                    // path as an empty table 0.
                                    if ((dsEmployees.Tables[0].Rows.Count > 0) && (Convert.ToString(dsEmployees.Tables[0].Rows[0]["Message"]) != "NO"))
                                    {
                                        // Table 1 is read only after table 0 has passed the test
                                        // above, so the recipient table matters only when there is
                                        // a message to send.
                                        if (dsEmployees.Tables[1].Rows.Count > 0)
                                        {
                                            foreach (DataRow dr in dsEmployees.Tables[1].Rows)
                                            {
                                                // A recipient is sent to only when Mobile_Number is
                                                // neither DBNull nor an empty string; both other
                                                // cases write a failed log row and a file entry that
                                                // name the swipe card number.
                                                if ((dr["Mobile_Number"] != System.DBNull.Value))
                                                {
                                                    if (Convert.ToString(dr["Mobile_Number"]) != string.Empty)
                                                    {
                                                        // One HTTP call per recipient. Errors from the call
                                                        // are caught inside SendSMSNotifications, so one
                                                        // failed recipient does not stop the others; only a
                                                        // failure to write the log row there reaches the
                                                        // catch of this pair.
                                                        SendSMSNotifications(strServiceUrl, strDestinationKey, strMessageKey
                                                            , Convert.ToString(dr["Receivers"])
                                                            , Convert.ToString(dsEmployees.Tables[0].Rows[0]["Message"])
                                                            , Convert.ToString(dr["Mobile_Number"])
                                                            , Convert.ToInt32(dr["TemplateID"])
                                                            , Convert.ToString(dsEmployees.Tables[0].Rows[0]["ExceptionReceivedEmployees"])
                                                            , Convert.ToString(dsEmployees.Tables[0].Rows[0]["TemplateName"])
                                                            , Convert.ToInt16(drShift["Shift_Id"])
                                                            , Convert.ToString(dr["SwipeCardNo"])
                                                            , Convert.ToString(dsEmployees.Tables[0].Rows[0]["next"])
                                                            , Convert.ToString(drConfigSettings["Continue_AbsentDays"])
                                                         );
                                                }
                                                else
                                                    {
                                                        // For example, a message "Dear {User Name}" with
                                                        // Receivers "X" is logged as "Dear X"; the sent text
                                                        // is never built on this path.
                                                        if (Convert.ToString(dsEmployees.Tables[0].Rows[0]["Message"]).Contains("{User Name}"))
                                                        {
                                                            strNewMessage = Convert.ToString(dsEmployees.Tables[0].Rows[0]["Message"]).Replace("{User Name}", Convert.ToString(dr["Receivers"]));
                                                        }

                                                        // Status false records the skipped recipient in the
                                                        // SMS log table with the reason text, and the file
                                                        // entry follows.
                                                        InsertLogDetails(Convert.ToInt32(dr["TemplateID"]), Convert.ToString(dr["SwipeCardNo"]), Convert.ToString(dsEmployees.Tables[0].Rows[0]["ExceptionReceivedEmployees"]), false, strNewMessage,Convert.ToInt16(drShift["Shift_Id"]), "Mobile Number is not configured for the following recipient: " + Convert.ToString(dr["SwipeCardNo"]), Convert.ToString(dsEmployees.Tables[0].Rows[0]["next"]));
                                                        WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Template Name:" + Convert.ToString(drConfigSettings["TemplateName"]) + System.Environment.NewLine + "Shift ID:" + Convert.ToString(drShift["Shift_Id"]) + System.Environment.NewLine + "Message : Mobile Number is not configured for the following recipient: " + Convert.ToString(dr["SwipeCardNo"]));
                                                        WriteErrorLog("*********************************************************************************************");
                                                    }
                                                }
                                                else
                                                {
                                                    // Same handling as the empty-number case above, for
                                                    // a Mobile_Number that is DBNull.
                                                    if (Convert.ToString(dsEmployees.Tables[0].Rows[0]["Message"]).Contains("{User Name}"))
                                                    {
                                                        strNewMessage = Convert.ToString(dsEmployees.Tables[0].Rows[0]["Message"]).Replace("{User Name}", Convert.ToString(dr["Receivers"]));
                                                    }
                                                    InsertLogDetails(Convert.ToInt32(dr["TemplateID"]), Convert.ToString(dr["SwipeCardNo"]), Convert.ToString(dsEmployees.Tables[0].Rows[0]["ExceptionReceivedEmployees"]), false, strNewMessage,Convert.ToInt16(drShift["Shift_Id"]), "Mobile Number is not configured for the following recipient: " + Convert.ToString(dr["SwipeCardNo"]), Convert.ToString(dsEmployees.Tables[0].Rows[0]["next"]));
                                                    WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Template Name:" + Convert.ToString(drConfigSettings["TemplateName"]) + System.Environment.NewLine + "Shift ID:" + Convert.ToString(drShift["Shift_Id"]) + System.Environment.NewLine + "Message : Mobile Number is not configured for the following recipient: " + Convert.ToString(dr["SwipeCardNo"]));
                                                    WriteErrorLog("*********************************************************************************************");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no recipients, the template ID comes from the
                                            // template row's ID column and not from a recipient's
                                            // TemplateID.
                                            int intTemplateId = Convert.ToInt32(drConfigSettings["ID"]);
                                            if (Convert.ToString(dsEmployees.Tables[0].Rows[0]["Message"]).Contains("{User Name}"))
                                            {
                                                // The placeholder is removed so the logged text
                                                // reads without a name, e.g. "Dear {User Name}"
                                                // becomes "Dear ".
                                                strNewMessage = Convert.ToString(dsEmployees.Tables[0].Rows[0]["Message"]).Replace("{User Name}", "");
                                            }
                                            InsertLogDetails(intTemplateId, string.Empty, Convert.ToString(dsEmployees.Tables[0].Rows[0]["ExceptionReceivedEmployees"]), false, strNewMessage,Convert.ToInt16(drShift["Shift_Id"]), "Recipients are not available for configured Usergroup", Convert.ToString(dsEmployees.Tables[0].Rows[0]["next"]));
                                            WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Template Name:" + Convert.ToString(drConfigSettings["TemplateName"]) + System.Environment.NewLine + "Shift ID:" + Convert.ToString(drShift["Shift_Id"]) + System.Environment.NewLine + "Message : Recipients are not available for configured Usergroup");
                                            WriteErrorLog("*********************************************************************************************");
                                        }
                                    }
                                    else
                                    {
                                        // Logged with status true and empty receivers, exception
                                        // list and next-trigger values; strNewMessage is still
                                        // empty on this path.
                                        int intTemplateId = Convert.ToInt32(drConfigSettings["ID"]);
                                            InsertLogDetails(intTemplateId, string.Empty, string.Empty, true, strNewMessage,Convert.ToInt16(drShift["Shift_Id"]), "No Record Found", string.Empty);
                                            WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Template Name:" + Convert.ToString(drConfigSettings["TemplateName"]) + System.Environment.NewLine + "Shift ID:" + Convert.ToString(drShift["Shift_Id"]) + System.Environment.NewLine + "Message : No Record Found");
                                            WriteErrorLog("*********************************************************************************************");
                                        }
                                    }
                                    else
                                    {
                                        // Reached when the recipient procedure returns no tables
                                        // at all, and writes the same log row and file entry as
                                        // the branch above.
                                        int intTemplateId = Convert.ToInt32(drConfigSettings["ID"]);
                                        InsertLogDetails(intTemplateId, string.Empty, string.Empty, true, strNewMessage,Convert.ToInt16(drShift["Shift_Id"]), "No Record Found", string.Empty);
                                        WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Template Name:" + Convert.ToString(drConfigSettings["TemplateName"]) + System.Environment.NewLine + "Shift ID:" + Convert.ToString(drShift["Shift_Id"]) + System.Environment.NewLine + "Message : No Record Found");
                                        WriteErrorLog("*********************************************************************************************");
                                    }

                                // For the "Continuous Absent" template, the shift loop ends after
                                // the first shift that fires, so that template row is handled for
                                // at most one shift per run. The break sits inside the IsTrigger
                                // check, so shifts that do not fire do not end the loop.
                                if (Convert.ToString(drConfigSettings["TemplateName"]) == "Continuous Absent")
                                     {
                                        break;
                                    }

                            }
                            }
                            catch (Exception ex)
                            {
                                // ex.ToString() puts the exception type, message and stack trace
                                // into the file entry.
                                WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Template Name:" + Convert.ToString(drConfigSettings["TemplateName"]) + System.Environment.NewLine + "Shift ID:" + Convert.ToString(drShift["Shift_Id"]) + System.Environment.NewLine + "Message : " + ex.ToString());
                                WriteErrorLog("*********************************************************************************************");
                            }

                            }

                        }
                }
                else
                    {
                        // When both tables are empty, this test fails and only the
                        // inactive-templates message below is written.
                        if ((dsTemplateDetails.Tables[0].Rows.Count==0) && (dsTemplateDetails.Tables[1].Rows.Count > 0))
                        {
                            WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Message : To check SMS gateway details are configured in SMS Gateway Configuratioin");
                            WriteErrorLog("*********************************************************************************************");
                        }
                        else if (dsTemplateDetails.Tables[1].Rows.Count == 0)
                        {
                            WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Message : Templates are not in active mode");
                            WriteErrorLog("*********************************************************************************************");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If WriteErrorLog throws inside this catch, the exception is not caught and ends
                // the program.
                WriteErrorLog("Triggered Date and Time:" + DateTime.Now.ToString() + System.Environment.NewLine + "Message : " + ex.ToString());
                WriteErrorLog("*********************************************************************************************");
            }
        }
        /// <summary>
        /// Builds the gateway URL for one recipient, fills in the message placeholders, appends any
        /// suffix from the whitelist procedure, sends the URL as an HTTP GET and records the
        /// outcome in the SMS log table. Any exception, including a non-success HTTP status that
        /// makes GetResponse throw, is logged as a failed row with the exception text and written
        /// to the file. If that log insert fails, its exception goes on to the caller.
        /// </summary>
        public void SendSMSNotifications(string serviceUrl, string destinationKey, string messageKey, string receivers, string SMSTemplate, string MobNo, int templateId, string exceptionEmployees, string TemplateName, int ShiftID, string ReceiversID, string NextTriggeringTime, string ContinuousDays)
        {
            try
            {
                // Only the "=key" form is replaced. For example, with destination key "DK" and
                // message key "MK", "...?to=DK&msg=MK" becomes "...?to=<mobile>&msg=MK" here.
                if (serviceUrl.Contains("=" + destinationKey))
                {
                    serviceUrl = serviceUrl.Replace("=" + destinationKey, "=" + MobNo);
                }

                // {User Name} is filled first, so {Count} or {Date} inside a receiver name are
                // replaced as well. For example, "Dear {User Name}, absent {Count} days" with
                // receivers "X" and ContinuousDays "3" becomes "Dear X, absent 3 days".
                if (SMSTemplate.Contains("{User Name}"))
                {
                    SMSTemplate = SMSTemplate.Replace("{User Name}", receivers);
                }
                if (SMSTemplate.Contains("{Count}"))
                {
                    SMSTemplate = SMSTemplate.Replace("{Count}", ContinuousDays);
                }
                if (SMSTemplate.Contains("{Date}"))
                {
                    // Uses today's local date in day-month-year order with literal dashes,
                    // whatever the culture.
                    SMSTemplate = SMSTemplate.Replace("{Date}", DateTime.Now.ToString("dd-MM-yyyy"));
                }

                // This runs after the placeholders, so the finished text, escaped for the query
                // string, is what goes into the URL. Only the "=key" form is replaced.
                if (serviceUrl.Contains("=" + messageKey))
                {
                    serviceUrl = serviceUrl.Replace("=" + messageKey, "=" + Uri.EscapeDataString(SMSTemplate));
                }
               
                // Fetched again for every recipient; if the procedure fails, the error goes to the
                // file and an empty table comes back, so the send goes on without a suffix.
                DataTable dtWhiteList = GetWhiteListData();

                if (dtWhiteList.Rows.Count > 0)
                {
                    if (Convert.ToString(dtWhiteList.Rows[0]["whiteList"]) != "")
                    {
                        // The value is appended to the end of the URL after the message was
                        // escaped, and is not escaped itself.
                        serviceUrl = serviceUrl + Convert.ToString(dtWhiteList.Rows[0]["whiteList"]);
                    }
                }

                // WebRequest.Create throws for a URL it cannot parse, which ends in the catch
                // below as a failed log row.
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(serviceUrl);                             
                req.Method = "GET";
                // GetResponse throws a WebException for error status codes and for network
                // failures.
                HttpWebResponse ret = (HttpWebResponse)req.GetResponse();
                StreamReader stIn = new StreamReader(ret.GetResponseStream());
                string strRetval = stIn.ReadToEnd();
                string strStatus = ret.StatusDescription;
                stIn.Close();
                stIn.Dispose();
                ret.Close();                
                req = null;
                ret = null;
              
                // Written once a response has been read; "Fine" marks a successful send in the log
                // table.
                InsertLogDetails(templateId, ReceiversID, exceptionEmployees, true, SMSTemplate, ShiftID, "Fine", NextTriggeringTime);
            }
            catch (Exception ex)
            {

                // The full exception text is stored as the status message, together with the text
                // that was going to be sent.
                InsertLogDetails(templateId, ReceiversID, exceptionEmployees, false, SMSTemplate, ShiftID, ex.ToString(), NextTriggeringTime);
               
                WriteErrorLog("Triggered Date & Time: " + DateTime.Now.ToString() + System.Environment.NewLine + "Template Name: " + TemplateName + System.Environment.NewLine + "Shift ID: " + Convert.ToString(ShiftID) + System.Environment.NewLine + "Error in SMS Triggering : " + ex.Message + System.Environment.NewLine + "Recipient: " + receivers + System.Environment.NewLine + "Message Content: " + SMSTemplate);
                WriteErrorLog("*********************************************************************************************");

            }
        }

        /// <summary>
        /// Writes one row to the SMS log table through a stored procedure. The template ID is
        /// passed as a string, and the status as 1 or 0. Any database error is rethrown to the
        /// caller.
        /// </summary>
        public void InsertLogDetails(int TemplateId, string Receivers, string exceptionEmployees, bool status, string message, int ShiftID, string StatusMessage, string NextTriggeringTime)
        {
            try
            {
                SqlParameter paramTemplateID = new SqlParameter("@TemplateID", Convert.ToString(TemplateId));
                SqlParameter paramReceivers = new SqlParameter("@Receivers", Convert.ToString(Receivers));
                SqlParameter paramExceptionEmployees = new SqlParameter("@ExceptionEmployees", Convert.ToString(exceptionEmployees));
                SqlParameter paramStatus = new SqlParameter("@Status", Convert.ToInt32(status));
                SqlParameter paramMessage = new SqlParameter("@Message", Convert.ToString(message));
                SqlParameter paramShiftID = new SqlParameter("@ShiftID", Convert.ToInt32(ShiftID));
                SqlParameter paramStatusMessage = new SqlParameter("@StatusMessage", Convert.ToString(StatusMessage));
                SqlParameter paramNextTriggeringTime = new SqlParameter("@NextTriggeringTime", Convert.ToString(NextTriggeringTime));


                SqlParameter[] paramCollect = new SqlParameter[] { paramTemplateID, paramReceivers, paramExceptionEmployees, paramStatus, paramMessage, paramShiftID, paramStatusMessage, paramNextTriggeringTime };
                objSms.SP_Execute(paramCollect, "Proc_TA_InsertSMSLogDetails");
            }
            catch (Exception)
            {                
                // The bare throw keeps the original stack trace.
                throw;
            }

        }

        /// <summary>
        /// Appends the message as one line to SMSLog\SMSLogFile.txt under the application base
        /// directory, creating the folder first if it is missing; the StreamWriter creates the file
        /// on first use. An I/O error here goes to the caller.
        /// </summary>
        public static void WriteErrorLog(string message)
        {
            if (!Directory.Exists(System.AppDomain.CurrentDomain.BaseDirectory + "\\SMSLog"))
            {
                Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + "\\SMSLog");

            }
            StreamWriter logWriter = new StreamWriter(System.AppDomain.CurrentDomain.BaseDirectory + "\\SMSLog\\SMSLogFile.txt", true);
            logWriter.WriteLine(message);
            logWriter.Flush();
            logWriter.Close();
        }

        /// <summary>
        /// Returns the first result table of the whitelist procedure, or a new empty table if the
        /// call fails; SendSMSNotifications reads only the whiteList column of its first row.
        /// </summary>
        public DataTable GetWhiteListData()
        {
            DataTable dtGet = new DataTable();
            try
            {
                dtGet = objSms.GettingDataTable("Proc_Ta_ReplacingSMSContent");
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.ToString());
            }
            return dtGet;
        }
        
    }
}
