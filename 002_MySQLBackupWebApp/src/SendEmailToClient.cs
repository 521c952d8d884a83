/*
 * Sends one email by a route chosen from the EMAILSETTING configuration: direct SMTP, SQL Server
 * Database Mail through msdb.dbo.sp_send_dbmail, or an HTTP form post to a mail API. SendEmail
 * reads the DEFAULT_OR_PUBLIC setting through GetEmailCredential and then reads only the further
 * settings its route needs. Send carries out the HTTP post for the default route. Failures are
 * handled differently on each route: SMTP errors are rethrown, Database Mail errors are written to
 * a log file, and HTTP errors become a returned string that SendEmail ignores.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Mail;
using System.Text;
namespace MySQLBackupWebApp
{
    public static class SendEmailToClient
    {
        // Email_Type "INTERNALEMAIL" (the licence request mail of the web application) always goes
        // through the default mail API; any other value follows the EMAILSETTING configuration.
        public static void SendEmail(string emailToAddress, string subject, string body, string Email_Type = "NO")
        {
            GetEmailCredential objGetEmailCredential = new GetEmailCredential();
            string EmailSettingFrom = Email_Type == "INTERNALEMAIL" ? "DEFAULT" : objGetEmailCredential.GetSMTPServerSetting("DEFAULT_OR_PUBLIC");

            if (EmailSettingFrom == "PUBLIC") //Public SMTP Server Setting like Gmail, hotmail, Yahoo etc.
            {
                // Each setting read opens its own connection to the configuration database, so the
                // PUBLIC route makes six lookups in all.
                string SMTP_ADDRESS = objGetEmailCredential.GetSMTPServerSetting("SMTP");
                // An empty or non-numeric PORT value throws FormatException here, before any
                // message is built.
                int PORT = Convert.ToInt32(objGetEmailCredential.GetSMTPServerSetting("PORT"));
                // SSL_REQUIRED is stored as a number. "1" becomes 1 and then true, "0" becomes
                // false, and any other non-zero number also counts as true.
                bool SSL = Convert.ToBoolean(Convert.ToInt16(objGetEmailCredential.GetSMTPServerSetting("SSL_REQUIRED")));
                string USER = objGetEmailCredential.GetSMTPServerSetting("USER");
                // The stored PASS value goes through CryptoEngine.Decrypt with CredentialKey. USER
                // serves as both the sender address and the login name.
                string PASS = CryptoEngine.Decrypt(objGetEmailCredential.GetSMTPServerSetting("PASS"),
                    CryptoEngine.CredentialKey);
                try
                {
                    using (MailMessage message = new MailMessage())
                    {
                        message.From = new MailAddress(USER);
                        message.To.Add(emailToAddress);
                        message.Subject = subject;
                        message.Body = body;
                        message.IsBodyHtml = true;
                        using (SmtpClient smtp = new SmtpClient(SMTP_ADDRESS, PORT))
                        {
                            smtp.Credentials = new NetworkCredential(USER, PASS);
                            smtp.EnableSsl = SSL;
                            smtp.Send(message);
                        }
                    }
                }
                catch (Exception errorInsert)
                {
                    string emailerrorAddendum = errorInsert.InnerException?.ToString();
                    throw errorInsert;
                }
            }

            else if (EmailSettingFrom == "DBMAIL") //using SQL Server DB Email Profile and SMTP Server account
            {
                // On this route the SMTP setting is used as the SQL Server address and the PORT
                // setting as the Database Mail profile name. USER and PASS log in to the msdb
                // database.
                string SMTP_ADDRESS = objGetEmailCredential.GetSMTPServerSetting("SMTP");
                string PORT = objGetEmailCredential.GetSMTPServerSetting("PORT");
                string USER = objGetEmailCredential.GetSMTPServerSetting("USER");
                string PASS = CryptoEngine.Decrypt(objGetEmailCredential.GetSMTPServerSetting("PASS"), CryptoEngine.CredentialKey);
                string constr = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", SMTP_ADDRESS.ToString(), "msdb", USER.ToString(), PASS.ToString());
                try
                {
                    using (SqlConnection Conn = new SqlConnection(constr))
                    {
                        using (SqlCommand comm = new SqlCommand("msdb.dbo.sp_send_dbmail", Conn))
                        {
                            comm.CommandType = System.Data.CommandType.StoredProcedure;
                            comm.Parameters.Add("@profile_name", System.Data.SqlDbType.NVarChar).Value = PORT.ToString();
                            comm.Parameters.Add("@recipients", System.Data.SqlDbType.NVarChar).Value = emailToAddress.ToString();
                            comm.Parameters.Add("@body", System.Data.SqlDbType.NVarChar).Value = body.ToString();
                            comm.Parameters.Add("@subject", System.Data.SqlDbType.NVarChar).Value = subject.ToString();
                            comm.Parameters.Add("@body_format", System.Data.SqlDbType.NVarChar).Value = "HTML";

                            // The attachment path comes from a shared global and is attached only
                            // when it is longer than five characters, so an empty value sends no
                            // attachment.
                            if (AlertMethods.Globals.Email_File_NameToAttached.ToString().Length > 5)
                            {
                                comm.Parameters.Add("@file_attachments", System.Data.SqlDbType.NVarChar).Value = AlertMethods.Globals.Email_File_NameToAttached.ToString();
                            }
                            if (Conn.State == System.Data.ConnectionState.Closed)
                                Conn.Open();
                            var ReturnValue = comm.ExecuteNonQuery();
                            if (Conn.State == System.Data.ConnectionState.Open)
                            {
                                Conn.Close();
                                Conn.Dispose();
                            }

                        }
                    }
                }
                catch (Exception mailerror)
                {
                    // Failures are appended to Email_Error_Log_.txt under the LogFilePath setting
                    // and are not rethrown, so the caller gets no exception from this route.
                    string InitialErrorPath = ConfigurationManager.AppSettings["LogFilePath"] + "Email_Error_Log_.txt";
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " SQL Planner Background Email send using DBMAIL profile had Error : {0} " + mailerror.Message, InitialErrorPath);
                }
            }
            else if (EmailSettingFrom == "DEFAULT")   //Default sending through the Elastic Email API
            {
                // WebClient.UploadValues posts these fields as a URL-encoded form, and the same
                // body text fills both the plain and the HTML part.
                NameValueCollection basicEmailSendMethodParam = new NameValueCollection();
                basicEmailSendMethodParam.Add("apikey", "ELASTIC_EMAIL_API_KEY_PLACEHOLDER");
                basicEmailSendMethodParam.Add("from", "noreply@mailer.example");
                basicEmailSendMethodParam.Add("fromName", "SQL Planner");
                basicEmailSendMethodParam.Add("to", emailToAddress.ToString());
                basicEmailSendMethodParam.Add("subject", subject.ToString());
                basicEmailSendMethodParam.Add("bodyText", body.ToString());
                basicEmailSendMethodParam.Add("bodyHtml", body.ToString());
                basicEmailSendMethodParam.Add("isTransactional", "1");

                // The response text from Send is discarded, so an error on this route is not
                // reported to the caller.
                Send("https://api.elasticemail.com/v2/email/send", basicEmailSendMethodParam);
            }
        }
        /// <summary>
        /// Posts the values to the address and returns the response body decoded as UTF-8. Any
        /// exception from the upload is caught and returned as text holding its message and stack
        /// trace instead of being thrown.
        /// </summary>
        static string Send(string address, NameValueCollection values)
        {
            using (WebClient client = new WebClient())
            {
                try
                {
                    byte[] response = client.UploadValues(address, values);
                    string result = System.Text.Encoding.UTF8.GetString(response);
                    return result;
                }
                catch (Exception ex)
                {
                    string result = "Exception caught: " + ex.Message + "\n" + ex.StackTrace;
                    return result;
                }
            }
        }
    }
}
