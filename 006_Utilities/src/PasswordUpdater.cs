/*
 * Console program that sets a new password for the viewadmin account in the user table. Main first
 * requires the process to run as a Windows administrator, then builds a Firebird connection string
 * from app settings and ConnectionSettings defaults and opens the connection. It grants the
 * account access in one transaction, then prompts twice for the new password, hashes it with
 * PasswordHasher and writes the hash in a second transaction. Every outcome ends as a single
 * message, printed to standard error on failure and to standard output on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using System.Security.Principal;

namespace Utilities
{
    internal sealed class PasswordUpdater
    {
        private const string SuccessMessage = "ViewAdmin password successfully changed";
        private const string NotChangedMessage = "ViewAdmin password was not changed";
        private const string PasswordMismatchMessage = "\nPasswords did not match";
        private const string NotAdministratorMessage = "\nMust run as an administrator";
        private const string DatabaseErrorMessage = "Database Error";
        private const string ExceptionMessage = "Exception during password update";
        private const string EnterPasswordPrompt = "Enter new ViewAdmin password: ";
        private const string ConfirmPasswordPrompt = "Confirm new ViewAdmin password: ";
        private const string UpdatePasswordSql = "UPDATE FENSATIX_USER SET PASSWORD = @PW WHERE LOWER(USER_NAME) = 'viewadmin'";
        private const string UpdateAccessSql = "UPDATE FENSATIX_USER SET HAS_ACCESS = @ACC WHERE LOWER(USER_NAME) = 'viewadmin'";
        private const string UpdateFailedMessage = "\nDatabase password update failed";

        public PasswordUpdater()
        {
        }

        /// <summary>
        /// Tests the identity of the running process against the built-in Administrators role; Main
        /// does not touch the database when this returns false.
        /// </summary>
        private static bool IsAdministrator()
        {
            bool isAdmin = false;
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);
            isAdmin = wp.IsInRole(WindowsBuiltInRole.Administrator);
            return isAdmin;
        }

        /// <summary>
        /// Reads one line from the console key by key, echoes the mask for each kept character, and
        /// returns the kept characters in typing order.
        /// </summary>
        public static string ReadPassword(char mask)
        {
            // Keys in this list are ignored: NUL (which non-character keys such as arrows report),
            // Escape and Tab.
            var allowedChars = new[] { '\0', (char)27, (char)9 };
            var stack = new Stack<char>();
            char c = '\0';
            // Enter ends input (carriage return on Windows, line feed under Mono); the key is read
            // without echo so only the mask is shown.
            while ((c = Console.ReadKey(true).KeyChar) != '\r' && c != '\n')
            {
                // Backspace erases the last kept character on screen (back, space, back) and from
                // the stack. With nothing kept it is ignored, so the prompt text is not erased.
                if (c == '\b')
                {
                    if (stack.Count > 0)
                    {
                        Console.Write("\b \b");
                        char erasedChar = stack.Pop();
                    }
                }
                else if (c == '\u007f')
                {
                    // The DEL character clears all kept characters, writing one erase sequence for
                    // each.
                    while (stack.Count > 0)
                    {
                        Console.Write("\b \b");
                        char erasedChar = stack.Pop();
                    }
                }
                else if (allowedChars.Count(x => x == c) <= 0)
                {
                    // Any other character is kept, including spaces and control characters that
                    // are not in the ignore list.
                    stack.Push(c);
                    Console.Write(mask);
                }
            }
            Console.WriteLine();
            // A stack yields the newest character first, so Reverse restores typing order: typing
            // a, b, c gives "abc".
            return new string(stack.Reverse().ToArray());
        }

        public static string ReadMaskedPassword()
        {
            return ReadPassword('*');
        }

        /// <summary>
        /// Copies every resolved setting into a Firebird builder; each property read here applies
        /// the ConnectionSettings default when no override was given.
        /// </summary>
        private static FbConnectionStringBuilder BuildConnectionString(ConnectionSettings settings)
        {
            var builder = new FbConnectionStringBuilder();
            builder.DataSource = settings.DataSource;
            builder.Port = settings.Port;
            builder.Database = settings.DatabasePath;
            builder.UserID = settings.UserId;
            builder.Password = settings.Password;
            builder.ConnectionLifeTime = settings.ConnectionLifeTime;
            builder.Pooling = settings.Pooling;
            builder.MinPoolSize = settings.MinPoolSize;
            builder.MaxPoolSize = settings.MaxPoolSize;
            builder.ServerType = settings.ServerType;
            return builder;
        }

        /// <summary>
        /// The out parameter first holds the typed text and is overwritten with the hash only when
        /// both entries match. On a mismatch it becomes empty and false is returned. Two empty
        /// entries match, so an empty password is hashed and accepted.
        /// </summary>
        private static bool PromptNewPassword(out string hashedPassword)
        {
            Console.Write(EnterPasswordPrompt);
            hashedPassword = ReadMaskedPassword();
            Console.Write(ConfirmPasswordPrompt);
            string confirmation = ReadMaskedPassword();
            if (hashedPassword == confirmation)
            {
                hashedPassword = PasswordHasher.Hash(hashedPassword);
                return true;
            }
            hashedPassword = string.Empty;
            return false;
        }

        private static void Main(string[] args)
        {
            string output = SuccessMessage;
            bool failed = false;
            try
            {
                if (IsAdministrator())
                {
                    // The server, port and password come from the program's settings where it has
                    // them; the database directory from the install registry.
                    var settings = System.Configuration.ConfigurationManager.AppSettings;
                    // A missing Port setting stays null and takes the default port, while a
                    // non-numeric value makes int.Parse throw, which the outer catch reports. The
                    // last five constructor arguments are left null, so their defaults apply.
                    var data = new ConnectionSettings(settings["DataSource"], settings["Port"] == null ? (int?)null : int.Parse(settings["Port"]), null, settings["UserName"], settings["Password"]);
                    var builder = BuildConnectionString(data);
                    var connectionString = builder.ToString();
                    using (var connection = new FbConnection(connectionString))
                    {
                        try
                        {
                            connection.Open();
                            if (connection.State == System.Data.ConnectionState.Open)
                            {
                                using (FbTransaction trans = connection.BeginTransaction())
                                {
                                    // Access is granted before the password prompt and committed
                                    // only when exactly one row matched. Zero or several matching
                                    // rows leave it uncommitted when the transaction is disposed.
                                    using (FbCommand command = new FbCommand(UpdateAccessSql, connection))
                                    {
                                        command.Parameters.Add("@ACC", 1);
                                        command.Transaction = trans;
                                        int accessRowsUpdated = command.ExecuteNonQuery();
                                        if (accessRowsUpdated == 1)
                                        {
                                            trans.Commit();
                                        }
                                    }
                                }
                                string newPasswordHash;
                                // The prompt runs after the access step, so a password mismatch
                                // still leaves a committed access change in place.
                                if (PromptNewPassword(out newPasswordHash))
                                {
                                    using (FbTransaction passwordTransaction = connection.BeginTransaction())
                                    {
                                        using (FbCommand passwordCommand = new FbCommand(UpdatePasswordSql, connection))
                                        {
                                            passwordCommand.Parameters.Add("@PW", newPasswordHash);
                                            passwordCommand.Transaction = passwordTransaction;
                                            int passwordRowsUpdated = passwordCommand.ExecuteNonQuery();
                                            // Exactly one viewadmin row must change. Zero or
                                            // several matches roll back and report failure, so
                                            // names that differ only in case block the update.
                                            if (passwordRowsUpdated == 1)
                                            {
                                                passwordTransaction.Commit();
                                            }
                                            else
                                            {
                                                passwordTransaction.Rollback();
                                                failed = true;
                                                output = NotChangedMessage + UpdateFailedMessage;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    failed = true;
                                    output = NotChangedMessage + PasswordMismatchMessage;
                                }
                            }
                        }
                        catch (FbException exception)
                        {
                            // Database errors from opening, the access update or the password
                            // update land here, with the server message appended.
                            failed = true;
                            output = DatabaseErrorMessage + ": " + exception.Message;
                        }
                        catch (Exception exception)
                        {
                            // Other errors land here, for example Console.ReadKey throwing when
                            // console input is redirected.
                            failed = true;
                            output = ExceptionMessage + ": " + exception.Message;
                        }
                    }
                }
                else
                {
                    failed = true;
                    output = NotChangedMessage + NotAdministratorMessage;
                }
            }
            catch (Exception exception)
            {
                // Catches failures outside the connection block, such as a bad Port setting or a
                // failing administrator check.
                output = "General Exception" + exception.Message;
                failed = true;
            }
            // The exit code is not set, so success or failure shows only in which stream receives
            // the message.
            if (failed)
            {
                Console.Error.WriteLine(output);
            }
            else
            {
                Console.Out.WriteLine(output);
            }
        }
    }
}
