/*
 * Turns an exception into text and records it in the ERROR_LOG table, returning either a short
 * error code or the text itself. unwindException flattens AggregateException so each inner
 * exception adds its own message block, optionally with its stack trace. handleException uses the
 * full text as the stored stack trace and inserts one row on the "DBLogging" connection. It
 * returns "Error Code: N" with the new row id, or the unwound text when no id comes back or the
 * insert throws.
 */
using System;
using System.Data;
using System.Text;
using SELRIVEX.SQL;

namespace mScope
{
    public static class ExceptionHelper
    {
        public static string unwindException(Exception e, bool includeStack = true)
        {
            // Builds one block per exception: the message line, then, when includeStack is set,
            // "Stack trace: " followed by the stack on the same line.
            Func<Exception, string> unwind =
                ex => {
                    var sb = new StringBuilder();
                    sb.AppendLine(ex.Message);
                    if (includeStack)
                    {
                        sb.Append("Stack trace: ");
                        sb.AppendLine(ex.StackTrace);
                    }
                    return sb.ToString();
                };

            if (e == null)
            {
                return null;
            }
            var result = new StringBuilder();
            if (e is AggregateException aggregateException)
            {
                // Flatten lifts nested aggregates, so only their leaves are written. Each block
                // already ends in a newline, so AppendLine leaves a blank line between blocks. An
                // aggregate with no inner exceptions yields an empty string, which handleException
                // treats as nothing to log.
                foreach (Exception inner in aggregateException.Flatten().InnerExceptions)
                {
                    result.AppendLine(unwind(inner) ?? "");
                }
            }
            else
            {
                result.AppendLine(unwind(e));
            }

            
            return result.ToString();
        }

        public static string handleException(this Exception e, int dealershipId = 0, string app = "mScope", bool includeStack = true)
        {
            // The stored stack text is always built with the stack included; includeStack only
            // decides whether the details returned in place of an error code carry it.
            string exceptionMessage = unwindException(e, true);
            if (string.IsNullOrEmpty(exceptionMessage))
            {
                return null;
            }
            try
            {
                // The batch inserts the row and then selects scope_identity() as an int, so the
                // reader's first column is the new row id; TAG and CODE are null and USER_ID is 0.
                SQLClient cmd = @"
                    insert into ERROR_LOG (MESSAGE, STACK_TRACE, CLASS, TAG, CODE, APPLICATION, [USER_ID], DEALERSHIP_ID, CREATED_TS)
                    values (@message, @stack_trace, @class, null, null, @application, 0, @dealership_id, GetUTCDate())

                    select cast(scope_identity() as int) errorid
                ";
                cmd.ReadIsolationLevel = IsolationLevel.ReadCommitted;
                cmd.CommitIsolationLevel = IsolationLevel.ReadCommitted;
                cmd.ConnectionString = SQLClient.GetConnectionString("DBLogging");
                cmd.addPrm("@message", e.Message);
                cmd.addPrm("@stack_trace", exceptionMessage);
                cmd.addPrm("@class", e.GetType().ToString());
                cmd.addPrm("@application", app);
                cmd.addPrm("@dealership_id", dealershipId);
                int errorid = 0;
                // If the reader yields no row, errorid stays 0 and the caller gets the unwound
                // text instead of a code.
                cmd.Execute(reader => {
                    errorid = reader.GetInt32(0);
                }, true);

                if (errorid != 0)
                {
                    return ($"Error Code: {errorid}");
                }
                return unwindException(e, includeStack);
            }
            catch (Exception ex)
            {
                // A failure while logging is not passed on; the caller still gets a readable
                // description of the original exception.
                return unwindException(e, includeStack);
            }
        }
    }
}
