/*
 * Parses the text of a single log entry into one revision record. The constructor first fills
 * defaults, then ParseOutput overwrites them from the matched fields and hands the file block to
 * ParseFiles. Failures never throw: they set ErrorMessage and leave the defaults, including
 * ChangesetId of -1, in place.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.API.Repositories
{
    public class RevisionInfo
    {
        public DateTime CommitDate { get; set; }
        public string CommitMessage { get; set; }
        public string UserName { get; set; }
        public int ChangesetId { get; set; }
        public string ChangesetIdHash { get; set; }
        public IList<string> AddedFiles { get; set; }
        public IList<string> ModifiedFiles { get; set; }
        public IList<string> DeletedFiles { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Callers should check ErrorMessage, since defaults stay set when parsing fails.
        /// </summary>
        public RevisionInfo(string hglogOutput)
        {
            CommitDate = DateTime.UtcNow;
            CommitMessage = "Continua Repository Detection";
            ChangesetIdHash = "none";
            UserName = "Continua";
            ChangesetId = -1; //use -1 for non-existent revision.
            ChangesetIdHash = "";
            AddedFiles = new List<string>();
            ModifiedFiles = new List<string>();
            DeletedFiles = new List<string>();
            ParseOutput(hglogOutput);
        }

        private void ParseOutput(string hglogOutput)
        {
            // Expects "id,hash,date[[<<user>>]]files[[<<message"; Singleline lets the file list
            // and message span line breaks.
            Regex metadataRegex = new Regex(@"(?<changesetid>.*),(?<changesetidhash>.*),(?<commitdate>.*)\[\[\<\<(?<user>.*)\>\>\]\](?<files>.*)\[\[\<\<(?<commitmessage>.*)", RegexOptions.Singleline);
            Match match = metadataRegex.Match(hglogOutput);
            if(match.Success)
            {
                string tipString = match.Groups["changesetid"].Value;
                int chSetId;
                // A non-numeric id rejects the whole entry, so no other field is copied.
                if (!int.TryParse(tipString, out chSetId))
                {
                    ErrorMessage = string.Format("Could not determine the tip revision of the repository. Hg returned '{0}'.", tipString);
                }
                else
                {
                    ChangesetId = chSetId;
                    ChangesetIdHash = match.Groups["changesetidhash"].Value;
                    UserName = match.Groups["user"].Value;
                    CommitMessage = match.Groups["commitmessage"].Value;
                    DateTime commitDate;
                    // An unparsable date keeps the UtcNow default; parsing follows the current
                    // culture.
                    if (DateTime.TryParse(match.Groups["commitdate"].Value, out commitDate))
                    {
                        CommitDate = commitDate.ToUniversalTime();
                    }
                    ParseFiles(match.Groups["files"].Value);
                }
            }
            else
            {
                ErrorMessage = "No tip revision found.";
            }
        }

        private void ParseFiles(string flattenedFiles)
        {
            // Splitting on both '\r' and '\n' keeps a trailing '\r' out of each path and drops
            // blank lines.
            string[] files = flattenedFiles.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Regex changedFileRegex = new Regex(@"(?<action>A|M|D):(?<filepath>.*)");
            foreach (string f in files)
            {
                // For "M:src/a.cs", action is "M" and filepath is "src/a.cs", so it goes to
                // ModifiedFiles; a line that does not match has an empty action and is skipped by
                // the switch.
                Match fileMatch = changedFileRegex.Match(f);
                string filePath = fileMatch.Groups["filepath"].Value;
                switch (fileMatch.Groups["action"].Value)
                {
                    case "A":
                        AddedFiles.Add(filePath);
                        break;
                    case "M":
                        ModifiedFiles.Add(filePath);
                        break;
                    case "D":
                        DeletedFiles.Add(filePath);
                        break;


                }
            }

        }
    }
}
