using System;
using System.Collections.Generic;
using Intel.SBA.Security.Authenticode;

// Usage: SignatureInfo.exe [-hash THUMBPRINT] FILE...
// Prints each file's signature record and trust checks, then whether the internet is reachable.
static class Program
{
    static void Main(string[] args)
    {
        string hash = null;
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-hash" && i + 1 < args.Length)
                hash = args[++i];
            else
                files.Add(args[i]);
        }

        foreach (string file in files)
        {
            FileCertInfo info = Authenticode.GetFileSignature(file);
            Console.WriteLine(file);
            Console.WriteLine("  FileExist: {0}, IsSign: {1}", info.FileExist, info.IsSign);
            Console.WriteLine("  Subject: {0}\n  CN: {1}", info.Subject, info.CN);
            Console.WriteLine("  SubjectThumbprint: {0}\n  RootThumbprint: {1}", info.SubjectThumbprint, info.RootThumbprint);
            Console.WriteLine("  Offline flag: {0}", info.RootThumbprintRetrievedFailedBecauseNoNetworkAndWereOKWithThat);
            Console.WriteLine("  FileHash: {0}", info.FileHash);
            Console.WriteLine("  VerifyFileTrust: {0}, with revocation: {1}", Authenticode.VerifyFileTrust(file), Authenticode.VerifyFileTrust(file, true));
            if (hash != null)
            {
                try
                {
                    Console.WriteLine("  Matches {0}: {1}", hash, Authenticode.VerifyFileSignatureRootHash(file, hash));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  Matches {0}: {1}", hash, ex.Message);
                }
            }
        }

        Console.WriteLine("Internet available: {0}", NetworkAccessibility.Instance.IsInternetAvailable());
    }
}
