/*
 * Checks a candidate password against the Continua membership service. When the password is
 * rejected, it logs a readable summary of the server's password policy. The policy and the verdict
 * are fetched in one With call, and the summary is built only from the policy keys used below.
 */
using Continua.Common.Services.Contracts;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Continua.Import
{
    public class PasswordHelper : ContinuaImport
    {
        public PasswordHelper(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath) { }

        public bool ValidatePassword(string password)
        {
            Dictionary<string, int> policy = null;
            bool validated = false;

            // Both results keep their defaults, null and false, unless the callback assigns them.
            // If the callback never sets validated, the password is reported as rejected.
            this.With<IMembershipService>(x =>
            {
                policy = x.GetPasswordPolicy();
                validated = x.ValidatePassword(password);
            });

            if (!validated)
            {
                Log.WriteLine(GetPolicyDescription(policy));
                return false;
            }

            return true;
        }

        private string GetPolicyDescription(Dictionary<string, int> passwordPolicy)
        {
            // A null policy produces only the one-line message at the end.
            if (passwordPolicy != null)
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("defaultPassword does not meet your Continua Password Policy. Passwords must match the following criteria:\n");
                // Each count picks its plural suffix from its own value: MinLength 1 gives "at
                // least 1 character." and MinLength 8 gives "at least 8 characters.". The
                // dictionary indexer throws if a key is missing.
                builder.AppendFormat("Passwords must be at least {0} character{1}.\n", passwordPolicy["MinLength"],
                    passwordPolicy["MinLength"] > 1 ? "s" : "");

                // Rules with a count of zero are left out of the description.
                if (passwordPolicy["MinNumOfLowercaseLetters"] > 0)
                    builder.AppendFormat("Passwords must contain at least {0} lowercase letter{1}.\n",
                        passwordPolicy["MinNumOfLowercaseLetters"],
                        passwordPolicy["MinNumOfLowercaseLetters"] > 1 ? "s" : "");

                if (passwordPolicy["MinNumOfUppercaseLetters"] > 0)
                    builder.AppendFormat("Passwords must contain at least {0} uppercase letter{1}.\n",
                        passwordPolicy["MinNumOfUppercaseLetters"],
                        passwordPolicy["MinNumOfUppercaseLetters"] > 1 ? "s" : "");

                if (passwordPolicy["MinNumOfDigits"] > 0)
                    builder.AppendFormat("Passwords must contain at least {0} digit{1}.\n",
                        passwordPolicy["MinNumOfDigits"],
                        passwordPolicy["MinNumOfDigits"] > 1 ? "s" : "");

                if (passwordPolicy["MinNumOfSpecialCharacters"] > 0)
                    builder.AppendFormat("Passwords must contain at least {0} non-alphanumeric character{1}.\n",
                        passwordPolicy["MinNumOfSpecialCharacters"],
                        passwordPolicy["MinNumOfSpecialCharacters"] > 1 ? "s" : "");

                return builder.ToString();
            }
            return "defaultPassword does not meet your Continua Password Policy.";
        }
    }
}
