// Example host for the library class RevisionInfo (Continua.Modules.Builds.API.Repositories), doing the caller's part: it reads the
// output of
//   hg log -r tip --template "{rev},{node},{date|isodatesec}[[<<{author}>>]]{file_adds % 'A:{file}\n'}{file_mods % 'M:{file}\n'}{file_dels % 'D:{file}\n'}[[<<{desc}"
// from standard input and prints the parsed fields.
using System;
using System.Collections.Generic;

namespace Continua.Examples.RevisionInfo
{
    class Program
    {
        static void Main()
        {
            var info = new Continua.Modules.Builds.API.Repositories.RevisionInfo(Console.In.ReadToEnd());

            Console.WriteLine("ChangesetId: {0}", info.ChangesetId);
            Console.WriteLine("ChangesetIdHash: {0}", info.ChangesetIdHash);
            Console.WriteLine("UserName: {0}", info.UserName);
            Console.WriteLine("CommitDate: {0:yyyy-MM-dd HH:mm:ss} UTC", info.CommitDate);
            Console.WriteLine("CommitMessage: {0}", info.CommitMessage);
            Print("AddedFiles", info.AddedFiles);
            Print("ModifiedFiles", info.ModifiedFiles);
            Print("DeletedFiles", info.DeletedFiles);
            Console.WriteLine("ErrorMessage: {0}", info.ErrorMessage);
        }

        static void Print(string name, IList<string> files)
        {
            Console.WriteLine("{0}: {1}", name, string.Join(", ", files));
        }
    }
}
