/*
 * Runs as a Windows service that polls a configuration-logging database and emails one HTML alert
 * for each log entry row the query returns. The constructor reads the mail settings once and
 * builds the single SqlConnection that every run shares. OnStart sets up the event log, starts the
 * timer and runs once straight away. Each run fills four typed tables on that connection, mails
 * the log entries if there are any, then writes the changed Alerts rows back. Runs lock sqlConn so
 * they never overlap, and errors go to the Application event log instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using System.Configuration;
using System.Data.SqlClient;


namespace SBend
{
    public class CtxConfigAlertService : ServiceBase
    {
        /// <summary>
        /// Stays null until OnStart calls InitializeEventLog, so the constructor has to write
        /// warnings through the static EventLog.WriteEntry instead.
        /// </summary>
        EventLog el;
        /// <summary>
        /// GetInterval sets its interval in milliseconds in OnStart, and OnStop disables it.
        /// </summary>
        Timer timer = new System.Timers.Timer();
        /// <summary>
        /// All four table adapters use this one connection on every run, and it is also the lock
        /// object that keeps a timer tick from running while another run is still going.
        /// </summary>
        SqlConnection sqlConn;
        
        /// <summary>
        /// These mail fields are read only in the constructor, so a change to them in the
        /// configuration takes effect only after the service restarts.
        /// </summary>
        string strMsgFrom;
        string strMsgTo;
        string strSMTPServer;
        string strMsgSubject;
        int iPort;
   
        public CtxConfigAlertService()
        {
            InitializeComponent();

            this.ServiceName = "Citrix Configuration Log Alert Service";
            sqlConn = new SqlConnection(Properties.Settings.Default.ConfigLoggingConnectionString);
         
            strMsgFrom = Properties.Settings.Default.MailFromAddress;
            strMsgTo = Properties.Settings.Default.MailToAddress;
            strSMTPServer = Properties.Settings.Default.SMTPServer;
            strMsgSubject = Properties.Settings.Default.MailSubject;
            // Port 25 stays in use when reading SMTPPort throws below.
            iPort = 25;
            
            try
            {
                iPort = Properties.Settings.Default.SMTPPort;
            }
            catch
            {
                // the instance event log is not set up until OnStart
                EventLog.WriteEntry("Project S-Bend", "Could not get a SMTP port number from the configuration file. Using default SMTP port 25.", EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// InitializeEventLog must run first, because GetInterval and SendAlerts both write to el.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            InitializeEventLog();

            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // Timer starts before the first SendAlerts call, and System.Timers raises Elapsed on a
            // pool thread; runs hold sqlConn's lock, so they never overlap on the one connection.
            timer.Interval = GetInterval();
            timer.Enabled = true;

            // this might fire the alert if Service restarts
            lock (sqlConn) SendAlerts();

        }

        // Fires on each tick of the timer
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // a tick that comes while a run still goes is skipped; the next tick mails its changes
            if (!System.Threading.Monitor.TryEnter(sqlConn))
                return;
            try { SendAlerts(); }
            finally { System.Threading.Monitor.Exit(sqlConn); }
        }

        /// <summary>
        /// Any failure while loading returns before mailing, so no Alerts row changes and the next
        /// run reads the same rows again.
        /// </summary>
        void SendAlerts()
        {

            DataSetConfigChanges dsChanges = new DataSetConfigChanges();
            
            // Each adapter runs the query defined in the typed dataset and fills the matching
            // table.
            DataSetConfigChangesTableAdapters.CtxLog_AdminTask_LogEntryTableAdapter taLogEntry = new DataSetConfigChangesTableAdapters.CtxLog_AdminTask_LogEntryTableAdapter();
            DataSetConfigChangesTableAdapters.AlertsTableAdapter taAlerts = new DataSetConfigChangesTableAdapters.AlertsTableAdapter();
            DataSetConfigChangesTableAdapters.CtxLog_AdminTask_ObjectTableAdapter taObject = new DataSetConfigChangesTableAdapters.CtxLog_AdminTask_ObjectTableAdapter();
            DataSetConfigChangesTableAdapters.CtxLog_AdminTask_ReferenceListTableAdapter taReferenceList = new DataSetConfigChangesTableAdapters.CtxLog_AdminTask_ReferenceListTableAdapter();
            
            taLogEntry.Connection = sqlConn;
            taAlerts.Connection = sqlConn;
            taObject.Connection = sqlConn;
            taReferenceList.Connection = sqlConn;

            try
            {
                // All four tables must be loaded before SendEmails runs: it reads each entry's
                // object rows through the dataset relation and finds the entry's row in Alerts.
                taLogEntry.Fill(dsChanges.CtxLog_AdminTask_LogEntry);
                taAlerts.Fill(dsChanges.Alerts);
                taObject.Fill(dsChanges.CtxLog_AdminTask_Object);
                taReferenceList.Fill(dsChanges.CtxLog_AdminTask_ReferenceList);

                el.WriteEntry("Found " + dsChanges.CtxLog_AdminTask_LogEntry.Rows.Count.ToString() + " rows.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // something wrong with query
                el.WriteEntry(ex.Message, EventLogEntryType.Error);
                // mail nothing from a partial load; the next tick reads it all again
                return;
            }

            // With zero entries, no Alerts row is marked, so the Update below has no changed rows
            // to write.
            if (dsChanges.CtxLog_AdminTask_LogEntry.Rows.Count > 0)
            {
                // SendEmails sets Processed on Alerts rows in this same dataset, and the Update
                // below saves those changes.
                SendEmails(ref dsChanges);
            }

            // Only rows that SendEmails marked are written back. If sending stopped partway, the
            // entries mailed before the failure are saved as processed and the rest are tried
            // again on the next run.
            taAlerts.Update(dsChanges.Alerts);

            dsChanges.Dispose();
        }
        
        /// <summary>
        /// Disabling the timer stops new ticks, but a run that is already in progress is not waited
        /// for.
        /// </summary>
        protected override void OnStop()
        {
            timer.Enabled = false;
            el.WriteEntry("Citrix Configuration Logging Alert Service stopped.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Builds and sends one message for each log entry row by filling the template
        /// placeholders. The first exception ends the loop for all remaining rows and is logged
        /// once.
        /// </summary>
        private void SendEmails(ref DataSetConfigChanges dsChanges)
        {
            // String.Replace changes every match, so both [objectName] placeholders get the same
            // value; [userName] and [DateTime] each appear once.
            string emailHTML = "<html dir='ltr' xmlns='http://www.w3.org/1999/xhtml'><head><title></title></head><body style='margin-top:10px; margin-left:10px; margin-right:10px;'><table cellspacing='0' cellpadding='0' width='100%' style='table-layout:fixed; border: #7B9EDC 1px solid;'><tr style='background-color: #4e7dd1;'><td style='width: 100%'><div style='background-color: #4e7dd1; font-weight: bold; font-family: arial, helvetica, sans-serif;                    color: white;                    padding-left: 6px;                    padding-right: 7px;                    padding-top: 4px;                    padding-bottom: 4px;                    font-size: 12pt;'>Alert</div></td></tr><tr><td style='background-color: #7b9fdc;\t                font-family: verdana, arial, helvetica, sans-serif;\t                font-weight: Bold;\t                padding-left: 6px;                    padding-right: 7px;                    padding-top: 4px;                    padding-bottom: 5px;\t                font-size: 8pt;\t                color: white;'>Citrix Farm object: [objectName]</td></tr><tr><td style='font-family: verdana, arial, helvetica, sans-serif;\t                padding-left: 6px;                    padding-right: 7px;                    padding-top: 7px;                    padding-bottom: 12px;                    font-size: 8pt;\t                color: #000000;\t                border: #7B9EDC 0px solid;\t                border-left-width: 1px;                    border-right-width: 0px;'>A change has been detected in your Citrix Farm.<br /><br /><table border='0' style='FONT-FAMILY: verdana, arial, helvetica, sans-serif; font-size:8pt;'>    <tr>        <td align='right'>Object Name:</td>        <td>[objectName]</td>    </tr>    <tr>        <td align='right'>User Name:</td>        <td>[userName]</td>    </tr>    <tr>        <td align='right'>    Modified:</td>        <td>[DateTime]</td>    </tr></table><br /></td></tr></table><table  style='FONT-FAMILY: verdana, arial, helvetica, sans-serif; font-size:8pt;' cellspacing='0' cellpadding='0' width='100%' border='0'><tr><td style='color: #999999;'></td></tr></table><br /></body></html>";

            try
            {
                foreach (DataSetConfigChanges.CtxLog_AdminTask_LogEntryRow dsRow in dsChanges.CtxLog_AdminTask_LogEntry.Rows)
                {
                    // A fresh message is built for each row, so a placeholder filled for one entry
                    // never carries over into the next.
                    System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                    System.Net.Mail.MailAddress myFromAddress = new System.Net.Mail.MailAddress(strMsgFrom);
                    System.Net.Mail.MailAddress myToAddress = new System.Net.Mail.MailAddress(strMsgTo);

                    msg.Subject = strMsgSubject;
                    msg.Body = emailHTML;

                    // store the userName
                    msg.Body = msg.Body.Replace("[userName]", dsRow.LogonUserName);

                    // store the dateTime, held in UTC, as local time
                    msg.Body = msg.Body.Replace("[DateTime]", DateTime.SpecifyKind(dsRow.DateTime, DateTimeKind.Utc).ToLocalTime().ToString());

                    // find the object information
                    DataSetConfigChanges.CtxLog_AdminTask_ObjectRow[] rowCtxObjects = (DataSetConfigChanges.CtxLog_AdminTask_ObjectRow[])dsRow.GetChildRows("FK__CtxLog_AdminTask__014935CB");
                    // Uses the name of the first child object row only, even when an entry has
                    // more than one.
                    msg.Body = msg.Body.Replace("[objectName]", rowCtxObjects[0].ObjectName);

                    msg.IsBodyHtml = true;
                    // the template is one line of over 1000 characters, more than SMTP allows;
                    // UTF-8 bodies go out base64 encoded, in short lines
                    msg.BodyEncoding = System.Text.Encoding.UTF8;
                    msg.From = myFromAddress;
                    msg.To.Add(myToAddress);

                    // Both the message and the client are disposed after each send, so every alert
                    // opens its own SMTP connection.
                    using (msg)
                    using (System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(strSMTPServer))
                    {
                        smtp.Port = iPort;
                        smtp.Send(msg);
                    }

                    // if sent then update sentLog table
                    DataSetConfigChanges.AlertsRow dr = dsChanges.Alerts.FindByLogEntry_RecordID(dsRow.LogEntry_RecordID);
                    // This is reached only after Send returns without throwing, so an entry whose
                    // mail failed keeps Processed unset.
                    dr.Processed = true;
                }

            }
            catch (Exception ex)
            {
                // something wrong with email
                el.WriteEntry(ex.Message, EventLogEntryType.Error);
            }


        }
        /// <summary>
        /// Returns the poll period in milliseconds. The typed PollInterval setting is read first,
        /// then appSettings "PollInterval" replaces it if that key exists and parses. A missing key
        /// makes ToString throw on null, which is logged, and the earlier value is kept.
        /// </summary>
        private int GetInterval()
        {

            int iPollInterval = 60; // default is one minute

            try 
            {
                iPollInterval = Properties.Settings.Default.PollInterval;
            }
            catch (Exception ex)
            {
                el.WriteEntry("Could not get interval from settings file. Using default of 1 minute.\n\nDetails:\n" + ex.Message, EventLogEntryType.Information);
            }

            try
            {
              // get the poll interval from the config file
              iPollInterval = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PollInterval"].ToString());
            }
            catch (Exception ex)
            {
                // somthing went wrong parsing the config
                el.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            // A setting of 60 seconds returns 60000.
            return iPollInterval * 1000; // to milliseconds

        }
        /// <summary>
        /// Registers a source in the Application log if it is absent, then opens el for the
        /// service's own entries.
        /// </summary>
        private void InitializeEventLog()
        {
            if (!EventLog.SourceExists("Ctx_ConfigLoggingSource"))
                EventLog.CreateEventSource("Ctx_ConfigLoggingSource", "Application");

            // el must be assigned here before GetInterval and SendAlerts run, because both call
            // el.WriteEntry without checking for null.
            el = new EventLog();
            el.Log = "Application";
            el.Source = "Project S-Bend";
            el.WriteEntry("Citrix Configuration Logging Alert Service started.", EventLogEntryType.Information);
        }

        ///<summary>Clean Up Resources.</summary>
        protected override void Dispose(bool disposing)
        {
            // components is only disposed when Dispose is called explicitly (disposing true) and
            // the container exists.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        ///<summary>Required designer variable.</summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.ServiceName = "Citrix Change Alerts (S-Bend)";

        }
    }
}
