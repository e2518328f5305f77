/*
 * Writes one call-history record as a single row into an external database over ODBC. The
 * connection string, target table and two optional extra-data switches are read per domain from
 * the parameter controller. saveToExternalDB builds an INSERT one column at a time, adding a
 * column only when its field holds something other than its empty or MaxValue "not set" value, and
 * adds one ODBC parameter per column in the same order. IsSafeSqlIdentifier checks the table name
 * and any column names taken from contact data before they are put into the statement text.
 * Failures are logged to the trace and the event log and never reach the caller, and the command
 * and connection are released on every path.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Data.Odbc;

using AliasEntityConnection = System.String;
using TWS_Database;
using TWS_Context;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    public partial class CGenericConnection : INotifyPropertyChanged
    {
        /// <summary>
        /// Writes ci to the configured table, using genericConnection for the domain settings and
        /// for its device number, connection id and root columns. It returns without writing or
        /// logging when no connection string is configured or the table name fails the identifier
        /// check. ODBC matches '?' placeholders to parameters only by position, so each field block
        /// must add its column name and its parameter together, in the same order.
        /// </summary>
        public static void saveToExternalDB(CGenericConnection genericConnection, CCallHistory ci)
        {
            // Declared outside the try so the catch block can log whatever part of the statement
            // had been built when the failure happened.
            string sQuery = string.Empty;
            string sValue = string.Empty;
            // Also held outside the try so the finally block can dispose and close them, even when
            // a failure comes before the statement runs.
            OdbcCommand cmd = null;
            OdbcConnection msConnection = null;
            OdbcParameter sqlParam = null;

            // Locking on ci means two exports of the same record never run at once, and any other
            // code that locks the same object waits until this insert finishes.
            lock (ci)
            {
                try
                {
                    int iCount;
                    // iParam counts the columns added and later sets how many '?' placeholders the
                    // VALUES list gets.
                    int iParam = 0;
                    string connection = CContext.Controllers.Parameters
                        .GetValue("PG_EXPORT_EXTERNAL_DB_CONNECTION", String.Empty, genericConnection.m_domainGuid);
                    string tableName = CContext.Controllers.Parameters
                        .GetValue("PG_EXPORT_EXTERNAL_DB_TABLE", String.Empty, genericConnection.m_domainGuid);
                    bool synchPhoneInfo = CContext.Controllers.Parameters
                        .GetValue("PG_EXPORT_EXTERNAL_DB_CONTACT_PHONE_INFO_ENABLE", false, genericConnection.m_domainGuid);
                    bool synchNameInfo = CContext.Controllers.Parameters
                        .GetValue("PG_EXPORT_EXTERNAL_DB_CONTACT_NAME_INFO_ENABLE", false, genericConnection.m_domainGuid);

                    // A blank or whitespace-only setting falls back to Callcenter_Data; otherwise
                    // the configured text is kept.
                    tableName = String.IsNullOrEmpty(tableName.Trim()) ? "Callcenter_Data" : tableName;

                    // The trimmed name may contain only letters, digits, underscores, dots and
                    // square brackets. For example, dbo.[Calls] passes, while a name with a space
                    // or a quote makes the method return without writing or logging anything.
                    if (!IsSafeSqlIdentifier(tableName.Trim(), true))
                        return;

                    // This check comes before the trace line, so a domain with no connection
                    // string leaves no trace entry.
                    if (!String.IsNullOrWhiteSpace(connection))
                        msConnection = new OdbcConnection(connection);
                    else
                        return;

                    ClTrace.WriteLine(">> saveToExternalDB()\t\tCallId={0} UserId={1} Connected={2}", ci.Guid, ci.UserGuid, ci.Success);

                    // The connection is opened before any field is read. An unreachable server
                    // throws here, and the catch block handles it.
                    msConnection.Open();

                    cmd = new OdbcCommand();
                    cmd.Connection = msConnection;

                    // The table name goes into the text directly because ODBC parameters can carry
                    // only values, not identifiers. All column values are bound through
                    // cmd.Parameters.
                    sQuery = @"INSERT INTO " + tableName + @" (";
                    // sValue copies each value as plain text only for the error log in the catch
                    // block. It is never sent to the database.
                    sValue = "VALUES ";

                    // These first three string fields are added only when they differ from
                    // string.Empty. Names such as @guid are labels only, because ODBC binds the
                    // '?' markers by position.
                    if (ci.Guid != string.Empty)
                    {
                        sQuery += @"guid, ";
                        sValue += @"" + ci.Guid + @",  ";
                        sqlParam = new OdbcParameter(@"@guid", OdbcType.Char);
                        sqlParam.Value = ci.Guid;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (genericConnection.m_deviceNumber != string.Empty)
                    {
                        sQuery += @"deviceNumber, ";
                        sValue += @"" + genericConnection.m_deviceNumber + @",  ";
                        sqlParam = new OdbcParameter(@"@deviceNumber", OdbcType.Char);
                        sqlParam.Value = (string)genericConnection.m_deviceNumber;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (genericConnection.m_connectionId != string.Empty)
                    {
                        sQuery += @"connectionId, ";
                        sValue += @"" + genericConnection.m_connectionId + @",  ";
                        sqlParam = new OdbcParameter(@"@connectionId", OdbcType.Char);
                        sqlParam.Value = (string)genericConnection.m_connectionId;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrEmpty(genericConnection.connectionRoot))
                    {
                        sQuery += @"connectionRoot, ";
                        sValue += @"" + genericConnection.connectionRoot + @",  ";
                        sqlParam = new OdbcParameter(@"@connectionRoot", OdbcType.Char);
                        sqlParam.Value = genericConnection.connectionRoot;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }
                    // Integer fields use Int32.MaxValue to mean "not set", so a real zero such as
                    // Success = 0 is still written.
                    if (ci.Success != Int32.MaxValue)
                    {
                        sQuery += @"success, ";
                        sValue += @"" + ci.Success.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@success", OdbcType.Int);
                        sqlParam.Value = ci.Success;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.IncomingCall != Int32.MaxValue)
                    {
                        sQuery += @"incomingCall, ";
                        sValue += @"" + ci.IncomingCall.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@incomingCall", OdbcType.Int);
                        sqlParam.Value = ci.IncomingCall;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.InternalCall != Int32.MaxValue)
                    {
                        sQuery += @"internalCall, ";
                        sValue += @"" + ci.InternalCall.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@internalCall", OdbcType.Int);
                        sqlParam.Value = ci.InternalCall;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    // Date fields use DateTime.MaxValue to mean "not set". The logged text and the
                    // bound parameter both come from the same Truncate call with a one-second
                    // step.
                    if (ci.TimeStart != DateTime.MaxValue)
                    {
                        sQuery += @"timeStart, ";
                        sValue += @"" + genericConnection.Truncate(ci.TimeStart, TimeSpan.FromSeconds(1)).ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@timeStart", OdbcType.DateTime);
                        sqlParam.Value = genericConnection.Truncate(ci.TimeStart, TimeSpan.FromSeconds(1)); //*** Added to limit result to seconds from milliseconds ***
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }
                    if (ci.TimeStart1 != DateTime.MaxValue)
                    {
                        sQuery += @"timeStart1, ";
                        sValue += @"" + genericConnection.Truncate(ci.TimeStart1, TimeSpan.FromSeconds(1)).ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@timeStart1", OdbcType.DateTime);
                        sqlParam.Value = genericConnection.Truncate(ci.TimeStart1, TimeSpan.FromSeconds(1)); //*** Added to limit result to seconds from milliseconds ***
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.TimeEnd != DateTime.MaxValue)
                    {
                        sQuery += @"timeEnd, ";
                        sValue += @"" + genericConnection.Truncate(ci.TimeEnd, TimeSpan.FromSeconds(1)).ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@timeEnd", OdbcType.DateTime);
                        sqlParam.Value = genericConnection.Truncate(ci.TimeEnd, TimeSpan.FromSeconds(1));
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    // The duration fields follow the same Int32.MaxValue rule, so a zero ringing
                    // or speaking time is still exported.
                    if (ci.TimeTotal != Int32.MaxValue)
                    {
                        sQuery += @"timeTotal, ";
                        sValue += @"" + ci.TimeTotal.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@timeTotal", OdbcType.Int);
                        sqlParam.Value = ci.TimeTotal;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.TimeRinging != Int32.MaxValue)
                    {
                        sQuery += @"timeRinging, ";
                        sValue += @"" + ci.TimeRinging.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@timeRinging", OdbcType.Int);
                        sqlParam.Value = ci.TimeRinging;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.TimeSpeaking != Int32.MaxValue)
                    {
                        sQuery += @"timeSpeaking, ";
                        sValue += @"" + ci.TimeSpeaking.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@timeSpeaking", OdbcType.Int);
                        sqlParam.Value = ci.TimeSpeaking;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    // The date-part columns are written only when set, independently of each other
                    // and of timeStart.
                    if (ci.CallYear != Int32.MaxValue)
                    {
                        sQuery += @"callyear, ";
                        sValue += @"" + ci.CallYear.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@callyear", OdbcType.Int);
                        sqlParam.Value = ci.CallYear;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.CallMonth != Int32.MaxValue)
                    {
                        sQuery += @"callmonth, ";
                        sValue += @"" + ci.CallMonth.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@callmonth", OdbcType.Int);
                        sqlParam.Value = ci.CallMonth;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.CallDay != Int32.MaxValue)
                    {
                        sQuery += @"callday, ";
                        sValue += @"" + ci.CallDay.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@callday", OdbcType.Int);
                        sqlParam.Value = ci.CallDay;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.CallDayOfMonth != Int32.MaxValue)
                    {
                        sQuery += @"callDayOfMonth, ";
                        sValue += @"" + ci.CallDayOfMonth.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@callDayOfMonth", OdbcType.Int);
                        sqlParam.Value = ci.CallDayOfMonth;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (ci.CallHour != Int32.MaxValue)
                    {
                        sQuery += @"callhour, ";
                        sValue += @"" + ci.CallHour.ToString() + @",  ";
                        sqlParam = new OdbcParameter(@"@callhour", OdbcType.Int);
                        sqlParam.Value = ci.CallHour;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    // From here on, string fields use IsNullOrWhiteSpace, so null, empty and
                    // blank-only values are all left out.
                    if (!String.IsNullOrWhiteSpace(ci.UserGuid))
                    {
                        sQuery += @"userguid, ";
                        sValue += @"" + ci.UserGuid + @",  ";
                        sqlParam = new OdbcParameter(@"@userguid", OdbcType.Char);
                        sqlParam.Value = ci.UserGuid;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.ContactGuid))
                    {
                        sQuery += @"contactguid, ";
                        sValue += @"" + ci.ContactGuid + @",  ";
                        sqlParam = new OdbcParameter(@"@contactguid", OdbcType.Char);
                        sqlParam.Value = ci.ContactGuid;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.ContactLastName))
                    {
                        sQuery += @"contactlastname, ";
                        sValue += @"" + ci.ContactLastName + @",  ";
                        sqlParam = new OdbcParameter(@"@contactlastname", OdbcType.Char);
                        sqlParam.Value = ci.ContactLastName;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.ContactFirstName))
                    {
                        sQuery += @"contactfirstname, ";
                        sValue += @"" + ci.ContactFirstName + @",  ";
                        sqlParam = new OdbcParameter(@"@contactfirstname", OdbcType.Char);
                        sqlParam.Value = ci.ContactFirstName;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.ContactCompanyName))
                    {
                        sQuery += @"companyname, ";
                        sValue += @"" + ci.ContactCompanyName + @",  ";
                        sqlParam = new OdbcParameter(@"@companyname", OdbcType.Char);
                        sqlParam.Value = ci.ContactCompanyName;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.ContactPhoneNumber))
                    {
                        sQuery += @"contactphonenumber, ";
                        sValue += @"" + ci.ContactPhoneNumber + @",  ";
                        sqlParam = new OdbcParameter(@"@contactphonenumber", OdbcType.Char);
                        sqlParam.Value = ci.ContactPhoneNumber;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.AlertingDevice))
                    {
                        sQuery += "alertingDevice, ";
                        sValue += @"" + ci.AlertingDevice + @",  ";
                        sqlParam = new OdbcParameter(@"@alertingDevice", OdbcType.Char);
                        sqlParam.Value = ci.AlertingDevice;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.CalledDevice))
                    {
                        sQuery += @"calledDevice, ";
                        sValue += @"" + ci.CalledDevice + @",  ";
                        sqlParam = new OdbcParameter(@"@calledDevice", OdbcType.Char);
                        sqlParam.Value = ci.CalledDevice;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.CallingDevice))
                    {
                        sQuery += @"callingDevice, ";
                        sValue += @"" + ci.CallingDevice + @",  ";
                        sqlParam = new OdbcParameter(@"@callingDevice", OdbcType.Char);
                        sqlParam.Value = ci.CallingDevice;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.AnsweringDevice))
                    {
                        sQuery += @"answeringDevice, ";
                        sValue += @"" + ci.AnsweringDevice + @",  ";
                        sqlParam = new OdbcParameter(@"@answeringDevice", OdbcType.Char);
                        sqlParam.Value = ci.AnsweringDevice;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    if (!String.IsNullOrWhiteSpace(ci.LastRedirectionDevice))
                    {
                        // The extra trailing space here and on the name columns below does no
                        // harm, because the final TrimEnd removes any run of spaces and commas.
                        sQuery += @"lastRedirectionDevice,  ";
                        sValue += @"" + ci.LastRedirectionDevice + @",  ";
                        sqlParam = new OdbcParameter(@"@lastRedirectionDevice", OdbcType.Char);
                        sqlParam.Value = ci.LastRedirectionDevice;
                        cmd.Parameters.Add(sqlParam);
                        iParam++;
                    }

                    // When enabled, each custom entry of the matched contact becomes its own
                    // column, named after its key.
                    if (synchPhoneInfo)
                    {
                        CContact[] contacts = CContext.Controllers.Contacts.GetByPerson(ci.UserGuid, ci.ContactGuid);
                        // Only the first contact returned is used; when the lookup gives null or
                        // an empty array, no custom columns are added.
                        CContact contact = contacts != null && contacts.Length > 0 ? contacts[0] : null;
                        if (contact != null && contact.Customs != null && contact.Customs.Count > 0)
                        {
                            foreach (CContactInfo _contactInfo in contact.Customs)
                            {
                                // An entry is exported only when both its key and its value are
                                // non-blank.
                                if (!String.IsNullOrWhiteSpace(_contactInfo.Value) && !String.IsNullOrWhiteSpace(_contactInfo.Key))
                                {
                                    string key = ToUpperCaseFirst(_contactInfo.Key);
                                    // Column names from contact data must be plain identifiers
                                    // with no dots or brackets. A key that fails is skipped before
                                    // any column or parameter is added, so the column count and
                                    // the parameter count stay equal.
                                    if (!IsSafeSqlIdentifier(key, false))
                                        continue;
                                    sQuery += @"" + key + @",  ";
                                    sValue += @"" + _contactInfo.Value + @",  ";
                                    // The parameter is named after the key, but only its position
                                    // among the parameters ties it to its column.
                                    sqlParam = new OdbcParameter(key, OdbcType.Char);
                                    sqlParam.Value = _contactInfo.Value;
                                    cmd.Parameters.Add(sqlParam);
                                    iParam++;
                                }
                            }
                        }
                    }

                    // When enabled, the names come from the contact whose Guid equals ci.UserGuid,
                    // not ci.ContactGuid, which supplies the contactfirstname and contactlastname
                    // columns above.
                    if (synchNameInfo)
                    {
                        // FirstOrDefault gives null when no contact matches, and in that case
                        // neither name column is added.
                        CContact contact = CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.Guid == ci.UserGuid);
                        if (contact != null)
                        {
                            if (!String.IsNullOrWhiteSpace(contact.Firstname))
                            {
                                sQuery += @"firstname,  ";
                                sValue += @"" + contact.Firstname + @",  ";
                                sqlParam = new OdbcParameter("firstname", OdbcType.Char);
                                sqlParam.Value = contact.Firstname;
                                cmd.Parameters.Add(sqlParam);
                                iParam++;
                            }

                            if (!String.IsNullOrWhiteSpace(contact.Lastname))
                            {
                                sQuery += @"lastname,  ";
                                sValue += @"" + contact.Lastname + @",  ";
                                sqlParam = new OdbcParameter("lastname", OdbcType.Char);
                                sqlParam.Value = contact.Lastname;
                                cmd.Parameters.Add(sqlParam);
                                iParam++;
                            }
                        }
                    }

                    // Removes the trailing separator so the column list closes cleanly. For
                    // example, "INSERT INTO T (guid, success, " becomes "INSERT INTO T (guid,
                    // success" before ")" is added.
                    sQuery = sQuery.TrimEnd(' ', ',');
                    sQuery += @")";
                    sQuery += @" VALUES (";
                    // Adds one "?," for each parameter. With three columns this appends "?,?,?,"
                    // after " VALUES (".
                    for (iCount = 0; iCount < iParam; iCount++)
                    {
                        sQuery += @"?,";
                    }
                    // Drops the final comma, so "?,?,?," becomes "?,?,?" before the closing
                    // parenthesis.
                    sQuery = sQuery.Substring(0, sQuery.Length - 1);
                    sQuery += @")";

                    // Drops only the last character of the logged value text before closing it.
                    // This text is for reading in the event log only.
                    sValue = sValue.Substring(0, sValue.Length - 1);
                    sValue += @")";

                    cmd.CommandText = sQuery;
                    // The number of rows affected is not checked. A constraint or type error from
                    // the driver throws and goes to the catch block.
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // Exceptions are logged and then swallowed, so the caller gets no sign that
                    // the export failed.
                    ClTrace.WriteLine("ERROR on saveToExternalDB: {0}\nSource: {1}\nStack: {2}\n", e.Message, e.Source, e.StackTrace);
                    ClTraceEvt.WriteEvt("ERROR on saveToExternalDB: {0}\nSource: {1}\nStack: {2}\n", System.Diagnostics.EventLogEntryType.Error, e.Message, e.Source, e.StackTrace);
                    // Logging both strings shows which columns and values were part of the attempt
                    // that failed.
                    ClTraceEvt.WriteEvt("sQuery = {0}\nsValue = {1}", System.Diagnostics.EventLogEntryType.Error, sQuery, sValue);
                }
                finally
                {
                    // Runs on every path that got past the declarations. The null checks cover the
                    // early returns and failures that happen before the objects exist.
                    if (cmd != null) cmd.Dispose();
                    if (msConnection != null) msConnection.Close();
                }
            }
        }

        /// <summary>
        /// Returns true when name is non-blank and every character is a letter, a digit or an
        /// underscore. When allowQualified is true, '.', '[' and ']' are also accepted, so table
        /// names can include a schema or brackets. Column names derived from contact data are
        /// checked without this option.
        /// </summary>
        private static bool IsSafeSqlIdentifier(string name, bool allowQualified)
        {
            if (String.IsNullOrWhiteSpace(name)) return false;
            foreach (char ch in name)
            {
                // Char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
                if (Char.IsLetterOrDigit(ch) || ch == '_') continue;
                if (allowQualified && (ch == '.' || ch == '[' || ch == ']')) continue;
                // The first character outside the allowed set rejects the whole name.
                return false;
            }
            return true;
        }
    }
}
